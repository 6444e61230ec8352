using UnityEngine;

public class PyrothermicGenerator : GeneratorEntity {

    public string mText;
    private float mrNormalisedPower;
    private float mrSparePowerCapacity;

    public float mrTimeToConsumeMaterial;
    private float mrCaloriesInConsumedMaterial;
    private float mrCaloriesPerSec;
    public float mrCaloriesLeftToConsume;

    public bool mbReadyForResource;

    private bool mbLinkedToGO;

    private ParticleSystem BurnSmoke;
    private ParticleSystem EnrichedSmoke;
    private ParticleSystem WorkSmoke;
    private RotateConstantlyScript mRotCont;
    private RotateConstantlyScript mInnerRotCont;
    private Light WorkLight;

    private GameObject GenObject;
    private GameObject GenSpinObject;

    private bool mbPlayStartAudio;

    public string ConsumableName = "Empty";

    public float mrBurnTime;
    public float mrIdleTime;

    public float mrPowerGenerationScalar;

	public float mrEfficiency;

    public float mrCurrentPPS;

    public ushort mBurnType;

    private int mnReadouts;
    private float mrReadoutTick;
    private int mnUpdates;

    private bool mbIsBehindPlayer;
    private bool mbHideObject;
    private int mnBurns;

    public PyrothermicGenerator(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue)
        : base(eSegmentEntity.PyrothermicGenerator, SpawnableObjectEnum.PyrothermicGenerator, x, y, z, cube, flags, lValue, Vector3.zero, segment) {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;

        // Stored power is capped at 1000, and Read clamps loaded values to mrMaxPower.
        mrMaxPower = 1000.0f;
        mrTransferRate = 128.0f;

        mrPowerGenerationScalar = 1.0f;
        if (DifficultySettings.mbEasyPower) {
            mrPowerGenerationScalar *= 2.5f;
        }
        if (DifficultySettings.mbRushMode) {
            mrPowerGenerationScalar *= 5.0f;
        }

		mrEfficiency = 1.0f;
		// Only machines below the reference height lose efficiency. Example: built 75 below it, y
		// becomes -75 + 25 = -50 relative, so (100 - 50) / 100 = 0.5 and the difficulty scalar is
		// halved.
		if (y - WorldScript.mDefaultOffset < 0L)
		{
			// The +25 offset means the first 25 units below the reference keep full efficiency,
			// because the ratio clamps to 1.0.
			y += 25L;
			float efficiencyChange  = y - WorldScript.mDefaultOffset;
	
			efficiencyChange = 100.0f + efficiencyChange;
			efficiencyChange /= 100.0f;
			// The floor of 0.025 keeps very deep generators producing some power instead of zero
			// or negative output.
			if (efficiencyChange < 0.025f) {
				efficiencyChange = 0.025f;
			}
			if (efficiencyChange > 1.0f) {
				efficiencyChange = 1.0f;
			}

			mrEfficiency = efficiencyChange;
			// Efficiency multiplies the difficulty scalar, so depth stacks with easy power (2.5x)
			// and rush mode (5x).
			mrPowerGenerationScalar *= efficiencyChange;
		}
    }

    public override void DropGameObject() {
        base.DropGameObject();
        mbLinkedToGO = false;
    }

    public override void LowFrequencyUpdate() {
        GameManager.mnNumPTGs_Transitory++;
        UpdatePlayerDistanceInfo();

        mrNormalisedPower = mrCurrentPower / mrMaxPower;
        mrSparePowerCapacity = mrMaxPower - mrCurrentPower;

        // New fuel is requested only when the burner is idle and storage is under half full, so a
        // full generator does not waste fuel.
        if ((mrTimeToConsumeMaterial <= 0.0f) &&
            (mrNormalisedPower < 0.5f)) {
            mbReadyForResource = true;
        }

        if (mrTimeToConsumeMaterial > 0.0f) {
            mrTimeToConsumeMaterial -= LowFrequencyThread.mrPreviousUpdateTimeStep;
            mrBurnTime += LowFrequencyThread.mrPreviousUpdateTimeStep;

            if (mrTimeToConsumeMaterial <= 0.0f) {
                ConsumableName = "Empty";
            }

            // This is raw calories for this tick. Player stats record it before the difficulty and
            // depth scalar is applied.
            float powerAdded = mrCaloriesPerSec * LowFrequencyThread.mrPreviousUpdateTimeStep;

            // Storage takes what fits of the tick's scaled output. Calories below still drain, so
            // the rest of that fuel is lost.
            if (mrSparePowerCapacity > 0.0f)
            {
                if (PlayerStats.mbCreated)
                {
                    PlayerStats.instance.AddPowerToStats(powerAdded);
                }

                powerAdded = Mathf.Min(powerAdded * mrPowerGenerationScalar, mrSparePowerCapacity);
                mrCurrentPower += powerAdded;
                mrCurrentPPS = powerAdded/LowFrequencyThread.mrPreviousUpdateTimeStep;

                GameManager.PowerGenerated(powerAdded);
                GameManager.mrTotalPyroPower += powerAdded;
            }

            // Fuel drains by time whether or not power was stored. The clamp keeps the remaining
            // value at zero or above.
            mrCaloriesLeftToConsume -= mrCaloriesPerSec * LowFrequencyThread.mrPreviousUpdateTimeStep;
            if (mrCaloriesLeftToConsume < 0.0f) {
                mrCaloriesLeftToConsume = 0.0f;
            }
            MarkDirtyDelayed();
        }
        else {
            mrIdleTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
        }

        base.LowFrequencyUpdate();
    }

    public override void UnitySuspended() {
        mbLinkedToGO = false;
        WorkLight = null;
        WorkSmoke = null;
        EnrichedSmoke = null;
        BurnSmoke = null;
        mRotCont = null;
        mInnerRotCont = null;
        GenObject = null;
        GenSpinObject = null;
    }

    private void ConfigLOD() {
        bool bHide = false;

        if (mDotWithPlayerForwards < 0.0f && mDistanceToPlayer > 4.0f) {
            mbIsBehindPlayer = true;
        }
        else {
            mbIsBehindPlayer = false;
        }

        if (mDistanceToPlayer > 96.0f) {
            bHide = true;
        }

        if (mDistanceToPlayer > CamDetail.SegmentDrawDistance || Mathf.Abs(mVectorToPlayer.y) > 24.0f) {
            bHide = true;
        }

        if (mDotWithPlayerForwards < 0.0f && mDistanceToPlayer > 4.0f) {
            bHide = true;
        }

        // SetActive runs only when the hidden state changes, not every frame.
        if (bHide != mbHideObject) {
            mbHideObject = bHide;

            if (mbHideObject) {
                GenObject.SetActive(false);
            }
            else {
                GenObject.SetActive(true);
            }
        }

        if (mDistanceToPlayer < 16.0f && !mbIsBehindPlayer && !mbHideObject)
        {
            GenSpinObject.SetActive(true);
            mInnerRotCont.gameObject.SetActive(true);
        }
        else {
            GenSpinObject.SetActive(false);
            mInnerRotCont.gameObject.SetActive(false);
        }
    }

    public override void UnityUpdate() {
        mnUpdates++;

        // Child objects are resolved once, after the wrapper has a game object. UnitySuspended
        // clears them, and DropGameObject resets the flag so a new object is linked again.
        if (!mbLinkedToGO) {
            if (mWrapper == null || !mWrapper.mbHasGameObject) {
                return;
            }

            if (mWrapper.mGameObjectList == null) {
                Debug.LogError("PTG missing game object #0?");
            }

            if (mWrapper.mGameObjectList[0].gameObject == null) {
                Debug.LogError("PTG missing game object #0 (GO)?");
            }

            WorkLight = mWrapper.mGameObjectList[0].gameObject.transform.Search("Work light").gameObject.GetComponent<Light>();
            BurnSmoke = mWrapper.mGameObjectList[0].gameObject.transform.Search("Work Smoke").gameObject.GetComponent<ParticleSystem>();
            if (BurnSmoke == null) {
                Debug.LogError("PTG has missing worksmoke?");
            }
            EnrichedSmoke = mWrapper.mGameObjectList[0].gameObject.transform.Search("Enriched Smoke").gameObject.GetComponent<ParticleSystem>();
            if (EnrichedSmoke == null) {
                Debug.LogError("PTG has missing worksmoke?");
            }
            // WorkSmoke starts as the plain burn smoke. EnableSmoke switches it to the
            // fuel-specific effect each frame it runs.
            WorkSmoke = BurnSmoke;
            mRotCont = mWrapper.mGameObjectList[0].transform.Search("Generator Spin").GetComponent<RotateConstantlyScript>();
            if (mRotCont == null) {
                Debug.LogError("PTG has missing rotator?");
            }
            mInnerRotCont = mWrapper.mGameObjectList[0].transform.Search("Generator Inner Spin").GetComponent<RotateConstantlyScript>();
            if (mInnerRotCont == null) {
                Debug.LogError("PTG has missing inner ?");
            }
            GenObject = mWrapper.mGameObjectList[0].gameObject.transform.Search("Generator").gameObject;
            if (GenObject == null) {
                Debug.LogError("PTG has missing Generator?");
            }
            GenSpinObject = mWrapper.mGameObjectList[0].gameObject.transform.Search("Generator Spin").gameObject;
            if (GenSpinObject == null) {
                Debug.LogError("PTG has missing Generator Spin?");
            }

            mbLinkedToGO = true;
            mbHideObject = false;
        }


        ConfigLOD();

        if (mrTimeToConsumeMaterial > 0.0f) {            
            if (mbPlayStartAudio) {
                mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().Play();
                mbPlayStartAudio = false;
                Debug.LogWarning("Starting Smoke : BurnType is " + mBurnType);
            }

            // The outer spin speeds up by deltaTime per second up to 16. The inner spin speeds up
            // 8 times slower, up to 64.
            if (mRotCont.YRot < 16.0f) {
                mRotCont.YRot += Time.deltaTime;
            }

            if (mInnerRotCont.XRot < 64.0f) {
                mInnerRotCont.XRot += Time.deltaTime / 8.0f;
            }

            // Only run the spin, sound and smoke animations if player is close enough to the gen
			if (mDistanceToPlayer < 16.0f && !mbIsBehindPlayer && !mbHideObject)
			{
                EnableSmoke();

                if (!WorkLight.gameObject.activeSelf) {
                    WorkLight.gameObject.SetActive(true);
                }
                WorkSmoke.Emit(1);
            }
            else {
                if (WorkSmoke.gameObject.activeSelf) {
                    WorkSmoke.gameObject.SetActive(false);
                }

                if (WorkLight.gameObject.activeSelf) {
                    WorkLight.gameObject.SetActive(false);
                }
            }
        }
        else {
            if (WorkLight.gameObject.activeSelf) {
                WorkLight.gameObject.SetActive(false);
            }

            // While idle, both spins decay a little each frame instead of stopping at once.
            mRotCont.YRot *= 0.925f;
            mInnerRotCont.XRot *= 0.999f;
        }

        // The outer spin is forced to zero out of range or behind the player, even mid-burn.
        if (mDistanceToPlayer > 16.0f || mbIsBehindPlayer) {
            mRotCont.YRot = 0.0f;
        }
    }

    void EnableSmoke()
    {   
        // Set smoke type, enriched coal uses the enriched smoke effect
        WorkSmoke = BurnSmoke;
        // Type 170 selects a different particle system as well as a different colour. Types 5, 0
        // and 87 share the burn smoke and differ only in lifetime.
        if (mBurnType == eCubeTypes.OreEnrichedCoal) {
            WorkSmoke = EnrichedSmoke;
        }

        if (mBurnType == 0) {
            WorkSmoke.startColor = Color.white;
        }
        if (mBurnType == eCubeTypes.Wood) {
            WorkSmoke.startColor = Color.white;
        }
        if (mBurnType == eCubeTypes.OreCoal) {
            WorkSmoke.startColor = Color.white;
        }
        if (mBurnType == eCubeTypes.OreEnrichedCoal) {
            WorkSmoke.startColor = Color.green;
        }

        if (mBurnType == 0) {
            WorkSmoke.startLifetime = 0.5f;
        }
        if (mBurnType == eCubeTypes.Wood) {
            WorkSmoke.startLifetime = 1.0f;
        }
        if (mBurnType == eCubeTypes.OreCoal) {
            WorkSmoke.startLifetime = 2.0f;
        }
        if (mBurnType == eCubeTypes.OreEnrichedCoal) {
            WorkSmoke.startLifetime = 2.5f;
        }

        //Enable the smoke effect itself
        if (!WorkSmoke.gameObject.activeSelf) {
            WorkSmoke.gameObject.SetActive(true);
        }
    }
    
    public void AddResourceToConsume(ushort lType) {
        // Only the server starts a burn. Clients get the new state through the network update
        // requested at the end.
        if (!WorldScript.mbIsServer) {
            return;
        }

        // A new item is refused while one is still burning, so fuel is never stacked.
        if (mrTimeToConsumeMaterial > 0.0f) {
            Debug.Log("Cannot consume more material. Why are you trying to give this PTG something?");
            return;
        }

        // Types not listed below keep this default energy value and burn type 0.
        mrCaloriesInConsumedMaterial = SurvivalData.DefaultJoule;

        mBurnType = 0;
        mnBurns++;

        if (lType == eCubeTypes.OreEnrichedCoal) {
            mrCaloriesInConsumedMaterial = SurvivalData.EnrichedFossileJoule;
            // Stats with Burning of Coal
            GameManager.mnCoalBurned += 1;
            GameManager.mnTotalCoalBurnedInCurrentMinute += 1;
            mBurnType = lType;
        }
        if (lType == eCubeTypes.OreCoal) {
            mrCaloriesInConsumedMaterial = SurvivalData.FossileJoule;
            // Stats with Burning of Coal
            GameManager.mnCoalBurned += 1;
            GameManager.mnTotalCoalBurnedInCurrentMinute += 1;
            mBurnType = lType;
        }

        // All these item types burn with the wooden energy value.
        if (lType == eCubeTypes.Wood ||
            lType == eCubeTypes.WoodInlay ||
            lType == eCubeTypes.Tree ||
                lType == eCubeTypes.TreeStump ||
            lType == eCubeTypes.AlienPlant) {

            mrCaloriesInConsumedMaterial = SurvivalData.WoodenJoule;
            mBurnType = eCubeTypes.Wood;
        }

        // Every fuel burns for the same time. Richer fuel therefore gives a higher
        // calories-per-second rate rather than a longer burn.
        mrTimeToConsumeMaterial = SurvivalData.ResourceBurnTime;
        mbPlayStartAudio = true;
        // ResourceBurnTime must be non-zero here, or the rate becomes infinite.
        mrCaloriesPerSec = mrCaloriesInConsumedMaterial / mrTimeToConsumeMaterial;
        mrCaloriesLeftToConsume = mrCaloriesInConsumedMaterial;
        // lType indexes TerrainData.mEntries, so it must be a valid entry there.
        ConsumableName = TerrainData.mEntries[lType].Name;
        mbReadyForResource = false;
        mBurnType = lType;

        MarkDirtyDelayed();
        RequestImmediateNetworkUpdate();
    }

    public override bool ShouldNetworkUpdate() {
        return true;
    }

    public override bool ShouldSave() {
        return true;
    }
    
    /// <summary>
    /// The field order here must match Read exactly. The padding float is written last, not in its
    /// declared position.
    /// </summary>
    public override void Write(System.IO.BinaryWriter writer)
    {
        writer.Write(mrCurrentPower);
        writer.Write(mrMaxPower);
        // Not used. Leave in for SavingVersion
        float padding = 0.0f;
        writer.Write(mrCaloriesPerSec);
        writer.Write(mrTimeToConsumeMaterial);
        writer.Write(mrCaloriesLeftToConsume);
        writer.Write((int)mBurnType);
        writer.Write(mnBurns);
        writer.Write(padding);
    }

    public override void Read(System.IO.BinaryReader reader, int entityVersion)
    {
        mrCurrentPower = reader.ReadSingle();
        mrMaxPower = reader.ReadSingle();
        mrCaloriesPerSec = reader.ReadSingle();
        mrTimeToConsumeMaterial = reader.ReadSingle();
        mrCaloriesLeftToConsume = reader.ReadSingle();
        mBurnType = (ushort)reader.ReadInt32();
        // Clients infer burned fuel from the rise in mnBurns since the last read and add it to the
        // per-minute total. The server already counts it in AddResourceToConsume.
        int prevVal = mnBurns;
        mnBurns = reader.ReadInt32();
        if (!WorldScript.mbIsServer) {
            if (mnBurns > prevVal) {
                GameManager.mnTotalCoalBurnedInCurrentMinute += (mnBurns - prevVal);
            }
        }
        // Not used. Leave in for SavingVersion
        float padding = reader.ReadSingle();

        // This clamps power from saves or packets that exceed the maximum.
        if (mrCurrentPower > mrMaxPower) {
            mrCurrentPower = mrMaxPower;
        }
    }

    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase) {
        HolobaseEntityCreationParameters creationParameters = new HolobaseEntityCreationParameters(this);
        HolobaseVisualisationParameters visualisationParameters = creationParameters.AddVisualisation(holobase.mPreviewCube);
        visualisationParameters.Color = new Color(1.0f, 0.75f, 0.1f);

        return holobase.CreateHolobaseEntity(creationParameters);
    }
}
