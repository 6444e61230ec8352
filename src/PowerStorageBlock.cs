/*
 * Models a battery block that stores power up to a capacity set by its tier, passes power to
 * neighbouring batteries and machines, and drives its visuals. On the low-frequency thread,
 * LowFrequencyUpdate refreshes the derived charge values and probes one of the six neighbours per
 * tick through TransferPowerToAdjacentItem, while other machines push power in through
 * DeliverPower. On the Unity thread, UnityUpdate links the sphere, light and power bars once the
 * game object exists, then throttles the rotation, audio, bar and light updates. DropGameObject
 * and UnitySuspended clear those links, so the next UnityUpdate searches the game object again. Of
 * the saved values, only the current power is used, and Read rebuilds the derived fields from it.
 */
using System.IO;
using UnityEngine;

public class PowerStorageBlock : MachineEntity, PowerConsumerInterface
{
	public string mText;
	public float mrMaxPower = 200f;
	public float mrCurrentPower;
	public float mrNormalisedPower;
	public float mrPowerSpareCapacity;
	float mrLightScalar = 1f;
	float mrMaxDeliveryRate = float.MaxValue;

	public const float TIER1_STORAGE = 200.0f;
	public const float TIER2_STORAGE = 1500.0f;
	public const float TIER3_STORAGE = 5000.0f;
	public const float TIER4_STORAGE = 5500.0f;

	float mrSaveDebounce = 0f;

	bool mbLinkedToGO = false;
	GameObject[] maPowerBars;
	RotateConstantlyScript mRotCont;
	Light StatusLight;

	public float mrForceVisualUpdateTime = 0f;

	int mnReadouts = 0;
	float mrReadoutTick = 0f;
	int mnTouchingPSB = 0;

	public float mrPowerDeltaPPS;
	public float mrPowerDelta;
	public float mrPreviousPower;

	int mnUpdates = 0;

	GameObject TutorialEffect;

	/// <summary>
	/// The lValue sets the tier: 1 gives 1500, 2 gives 5000, and 3 gives 5500 with delivery capped
	/// at 100 per transfer. Any other value keeps the tier 1 storage of 200 and an uncapped
	/// delivery rate.
	/// </summary>
	public PowerStorageBlock( Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue) : base(eSegmentEntity.PowerStorageBlock, SpawnableObjectEnum.PowerStorageBlock, x,y,z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;

		mrMaxPower = TIER1_STORAGE;
		mrMaxDeliveryRate = float.MaxValue;

		if (lValue == 1)
		{
			mrMaxPower = TIER2_STORAGE;
		}

		if (lValue == 2)
		{
			mrMaxPower = TIER3_STORAGE;
		}

		if (lValue == 3)
		{
			mrMaxPower = TIER4_STORAGE;
			mrMaxDeliveryRate = 100f;
		}
	}

	public override void SpawnGameObject()
	{
		// Picks the prefab from the same value the constructor used for the tier. For a value
		// outside 0 to 3, mObjectType keeps what the base constructor set.
		if (mValue == 3)
		{
			mObjectType = SpawnableObjectEnum.PowerStorageBlock_MK4_Organic;
		}

		if (mValue == 2)
		{
			mObjectType = SpawnableObjectEnum.PowerStorageBlock_T3;
		}

		if (mValue == 1)
		{
			mObjectType = SpawnableObjectEnum.PowerStorageBlock_T2;
		}

		if (mValue == 0)
		{
			mObjectType = SpawnableObjectEnum.PowerStorageBlock;
		}

		base.SpawnGameObject();
	}

	public override void DropGameObject()
	{
		// Clearing the links sets mbLinkedToGO to false, so UnityUpdate looks up the rotator,
		// light and bars again on the new object.
		base.DropGameObject();

		mbLinkedToGO = false;
		mRotCont = null;

		StatusLight = null;
		maPowerBars = null;
	}

	/// <summary>
	/// Works on the cell given by LowFrequencyUpdate. A neighbouring battery gets a fifth of the
	/// smaller of its cached spare capacity and our charge, and only when it holds no more than we
	/// do. Example: we hold 100 and it holds 40 of 200, so its spare is 160, clamped to 100, and a
	/// fifth is 20. Since 20 is over 1, we drop to 80 and it rises to 60.
	/// </summary>
	void TransferPowerToAdjacentItem(long checkX, long checkY, long checkZ)
	{
		Segment checkSegment = AttemptGetSegment(checkX, checkY, checkZ);
		if (checkSegment == null)
		{
			return;
		}

		// Get the cube type.
		ushort cube = checkSegment.GetCube(checkX, checkY, checkZ);

		// Do we have a power storage block here?
		if (cube == eCubeTypes.PowerStorageBlock)
		{
			// Counts every battery neighbour found, even when its entity cannot be fetched.
			// LowFrequencyUpdate turns this count into the light scalar.
			mnTouchingPSB++;
			PowerStorageBlock psb = checkSegment.FetchEntity(eSegmentEntity.PowerStorageBlock, checkX, checkY, checkZ) as PowerStorageBlock;
			if (psb == null)
			{
				return;
			}

			float space = psb.mrPowerSpareCapacity;

			if (space > mrCurrentPower)
			{
				space = mrCurrentPower;
			}

			space = space / 5f;

			if (psb.mrCurrentPower > mrCurrentPower)
			{
				space = 0f;
			}

			if (space > 1f)
			{
				mrCurrentPower -= space;
				psb.mrCurrentPower += space;

				if (mrCurrentPower > mrMaxPower)
				{
					Debug.Log("WARNING! BATTERY JUST WASTED POWER FOR SOME REASON!");
					mrCurrentPower = mrMaxPower;
				}

				// Refreshes the derived values at once, so a later probe in this cycle reads
				// current numbers.
				mrPowerSpareCapacity = mrMaxPower - mrCurrentPower;
				mrNormalisedPower = mrCurrentPower / mrMaxPower;

				MarkDirtyDelayed();
			}
		}
		else
		{

			// Are we trying to give to a local machine?
			if (CubeHelper.HasEntity(cube))
			{
				PowerConsumerInterface pcm = checkSegment.SearchEntity(checkX, checkY, checkZ) as PowerConsumerInterface;
				if (pcm != null)
				{
					// Do they actually want power from us while we have some extra?
					if (pcm.WantsPowerFromEntity(this))
					{
						// The amount offered is the smallest of our charge, the consumer's
						// delivery rate and its free capacity. Example: we hold 500, the rate is
						// 100 and the consumer has 60 free, so 60 is sent. Our charge is only
						// reduced when the consumer accepts.
						float requestedPower = mrCurrentPower;

						// Is that above what the machine can actually accept?
						float maxDelivery = pcm.GetMaximumDeliveryRate();
						if (requestedPower > maxDelivery)
						{
							requestedPower = maxDelivery;
						}

						// Or above what the machine has space for?
						float powerCapacity = pcm.GetRemainingPowerCapacity();
						if (requestedPower > powerCapacity)
						{
							requestedPower = powerCapacity;
						}

						// Don't bother if it's 0!
						if (requestedPower > 0f)
						{
							if (pcm.DeliverPower(requestedPower) == true)
							{
								mrCurrentPower -= requestedPower;
								MarkDirtyDelayed();
							}
						}
					}
				}
			}
		}
	}

	public override void LowFrequencyUpdate()
	{
		UpdatePlayerDistanceInfo();

		// The power delta is a moving average that closes a fifteenth of the gap each tick.
		// Example: from an average of 0, a jump of 30 gives 2. Dividing by the timestep turns it
		// into power per second.
		float delta = (mrCurrentPower - mrPreviousPower);
		mrPowerDelta += (delta - mrPowerDelta) / 15f;
		mrPowerDeltaPPS = mrPowerDelta / LowFrequencyThread.mrPreviousUpdateTimeStep;
		mrPreviousPower = mrCurrentPower;

		if (mrCurrentPower > mrMaxPower)
		{
			mrCurrentPower = mrMaxPower;
		}

		// Recalculate these.
		float normalised = mrCurrentPower / mrMaxPower;
		// The displayed charge closes half the gap to the true ratio each tick, so the visuals
		// ease rather than jump.
		mrNormalisedPower += (normalised - mrNormalisedPower) / 2f;

		mrPowerSpareCapacity = mrMaxPower - mrCurrentPower;

		// Check up on our neighbours.
		mrReadoutTick -= LowFrequencyThread.mrPreviousUpdateTimeStep;
		// Each tick with mrReadoutTick below zero probes one neighbour. The readout count mod 6
		// walks through -x, +x, -y, +y, -z and +z.
		if (mrReadoutTick < 0f)
		{
			mnReadouts++;

			long checkX = mnX;
			long checkY = mnY;
			long checkZ = mnZ;

			if (mnReadouts % 6 == 0)
				checkX--;
			if (mnReadouts % 6 == 1)
				checkX++;
			if (mnReadouts % 6 == 2)
				checkY--;
			if (mnReadouts % 6 == 3)
				checkY++;
			if (mnReadouts % 6 == 4)
				checkZ--;
			if (mnReadouts % 6 == 5)
				checkZ++;

			// Each sixth readout, before its own probe, turns the battery neighbours counted over
			// the last six probes into the light scalar. Example: 3 neighbours gives 1 - 3/6 =
			// 0.5, and 6 neighbours gives 0, which darkens the light.
			if (mnReadouts % 6 == 0)
			{
				mrLightScalar = 1f - (((float)mnTouchingPSB) / 6f);
				mnTouchingPSB = 0;
			}

			TransferPowerToAdjacentItem(checkX, checkY, checkZ);
		}
	}

	public override void UnitySuspended()
	{
		// Drops the Unity references so UnityUpdate relinks, and destroys the tutorial marker it
		// spawned.
		mbLinkedToGO = false;
		maPowerBars = null;

		mRotCont = null;

		StatusLight = null;

		if (TutorialEffect != null)
		{
			GameObject.Destroy(TutorialEffect);
			TutorialEffect = null;
		}
	}

	bool mbPowerBarsHidden = false;
	void HidePowerBars()
	{
		// The flag makes repeated calls cost nothing. These calls need maPowerBars, which is only
		// set once UnityUpdate has linked the game object.
		if ( mbPowerBarsHidden == true )
		{
			return;
		}

		mbPowerBarsHidden = true;
		for (int n = 0; n < maPowerBars.Length; n++)
		{
			maPowerBars[n].SetActive(false);
		}
	}

	void ShowPowerBars()
	{
		if ( mbPowerBarsHidden == false )
		{
			return;
		}

		mbPowerBarsHidden = false;
		for (int n = 0; n < maPowerBars.Length; n++)
		{
			maPowerBars[n].SetActive(true);
		}
	}

	bool mbIsBehindPlayer = false;
	float mrPowerBarLerp = 0f;
	void ConfigLOD()
	{
		// Get LOD config.
		if(mSegment.gameObject != null)
		if(mSegment.gameObject.GetComponent<SegmentObjectScript>() != null)
		if (mSegment.gameObject.GetComponent<SegmentObjectScript>().mbInRange == false)
		{
			mbIsBehindPlayer = true;
			mDistanceToPlayer = 999f;
			return;
		}

		// The battery counts as behind only when the player faces away from it and it is more than
		// 4 units off. Nearby blocks stay fully animated.
		if (mDotWithPlayerForwards < 0f && mDistanceToPlayer > 4f)
		{
			if (mbIsBehindPlayer == false)
			{
				mbIsBehindPlayer = true;
			}
		}
		else
		{
			if (mbIsBehindPlayer == true)
			{
				mbIsBehindPlayer = false;
			}
		}
	}

	public override void UnityUpdate()
	{
		if (mbLinkedToGO == false)
		{
			// With no game object yet, a survival server in an early tutorial state asks the
			// segment to rebuild its graphics. Nothing else runs until the object exists.
			if (mWrapper == null || mWrapper.mbHasGameObject == false)
			{
				if (WorldScript.meGameMode == eGameMode.eSurvival)
				{
					if (WorldScript.mbIsServer == true)
					{
						if ((int)SurvivalPlayerScript.meTutorialState < 2)
						{
							mSegment.RequestRegenerateGraphics();
						}
					}
				}
				return;
			}

			if (mWrapper.mGameObjectList == null)
			{
				Debug.LogError("PSB missing game object #0?");
			}

			if (mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("PSB missing game object #0 (GO)?");
			}

			// The rotator and the status light both sit on the "_SphereHolder" child. Every
			// PowerStorageBar under the root becomes one bar to scale.
			GameObject rot = mWrapper.mGameObjectList[0].transform.Search("_SphereHolder").gameObject;

			mRotCont = rot.GetComponent<RotateConstantlyScript>();
			StatusLight = rot.GetComponent<Light>();

			if (mRotCont == null)
			Debug.LogError("Battery has missing rotator?");

			if (StatusLight == null)
			Debug.LogError("Battery has missing status light?");

			PowerStorageBar[] psbs = mWrapper.mGameObjectList[0].gameObject.GetComponentsInChildren<PowerStorageBar>();

			maPowerBars = new GameObject[psbs.Length];
			for (int n = 0; n < psbs.Length; n++)
			{
				maPowerBars[n] = psbs[n].gameObject;
			}
			mbLinkedToGO = true;
		}

		if (WorldScript.meGameMode == eGameMode.eSurvival)
		{
			if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.GetPowerFromBattery)
			{
				// During the battery tutorial step, a marker appears two units above a battery
				// holding more than 32 power. It is destroyed once the tutorial moves on.
				if (TutorialEffect == null && mrCurrentPower > 32f)
				{
					TutorialEffect = (GameObject)GameObject.Instantiate(SurvivalSpawns.instance.EmptyPSB, mWrapper.mGameObjectList[0].gameObject.transform.position + Vector3.up + Vector3.up, Quaternion.identity);
					TutorialEffect.SetActive(true);
				}
			}
			else
			{
				if (TutorialEffect != null)
				{
					GameObject.Destroy(TutorialEffect);
					TutorialEffect = null;
				}
			}
		}


		ConfigLOD();

		if ( mrCurrentPower < 0f )
		{
			Debug.Log("Error, PSB has negative power!");
		    mrCurrentPower = 0f;
		}

        // LERP the display value.
        if(mrForceVisualUpdateTime > 0f)
		{
            mrNormalisedPower = mrCurrentPower / mrMaxPower;
			mrPowerBarLerp += (mrNormalisedPower - mrPowerBarLerp) / 2f;
        }
        else
		{
			mrPowerBarLerp += (mrNormalisedPower - mrPowerBarLerp) / 16f;
		}

		// Update throttle.
		mnUpdates++;
		mrForceVisualUpdateTime -= UnityEngine.Time.deltaTime;
		// Visual update frequency.
		int updateFrequency = 15;
		
		// Visual work runs every 15th frame, or every 3rd within 3 units or while a forced update
		// lasts.
		if (mDistanceToPlayer < 3f)
		{
			updateFrequency = 3;
		}

		if (mrForceVisualUpdateTime > 0f)
		{
			updateFrequency = 3;
		}
		
		if (mnUpdates % updateFrequency == 0)
		{
			// Calculate far-away LOD scene visibility.
			bool bHide = false;
			if (mSegment.mbOutOfView == true)
			{
				bHide = true;
			}
			if (mDistanceToPlayer > CamDetail.SegmentDrawDistance)
			{
				bHide = true;
			}
			if (mVectorToPlayer.y > 24f)
			{
				bHide = true;
			}
			if (mVectorToPlayer.y < -32f)
			{
				bHide = true;
			}
			
			if (mDotWithPlayerForwards < -8f)
			{
				bHide = true;
			}

			if (bHide == true)
			{
				mWrapper.mGameObjectList[0].GetComponent<LODGroup>().enabled = false;
				mRotCont.gameObject.GetComponent<LODGroup>().enabled = false;
				HidePowerBars();
			}
			else
			{
				mWrapper.mGameObjectList[0].GetComponent<LODGroup>().enabled = true;
				mRotCont.gameObject.GetComponent<LODGroup>().enabled = true;
			}
			
			// Far or behind-player batteries stop spinning and hide their bars. Beyond 16 units
			// their sound also stops.
			if (mDistanceToPlayer > 32f || mbIsBehindPlayer == true)
			{
				mRotCont.XRot = 0f;
				mRotCont.YRot = 0f;
				mRotCont.ZRot = 0f;
				if (mDistanceToPlayer > 16f)
				{
					if (mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().isPlaying == true)
					{
						mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().Stop();
						mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().enabled = false;
					}
				}

				HidePowerBars();
			}
			else
			{
				if (mDistanceToPlayer < 8f)
				{
					if (mrNormalisedPower < 0.01f)
					{
						if (mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().isPlaying == true)
						{
							mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().Stop();
							mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().enabled = false;
						}
					}
					else
					{
						// Example: a bar value of 0.5 targets a pitch of 1. A sound that starts
						// fresh begins silent, and the pitch then eases toward the target.
						float targetPitch = mrPowerBarLerp * 2f;

						if (mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().isPlaying == false)
						{
							mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().enabled = true;
							mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().Play();
							mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().pitch = targetPitch;
							mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().volume = 0f;
						}

						mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().pitch += (targetPitch - mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().pitch) * Time.deltaTime;
						// Priority rises with distance, so nearer batteries win audio channels. At
						// 5 units it is 72 + 40 = 112.
						mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().priority = 72 + (int)(mDistanceToPlayer * 8f);

						// Below 10% charge the volume fades linearly, so 5% charge plays at half
						// volume.
						if (mrNormalisedPower < 0.1f)
						{
							mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().volume = mrNormalisedPower * 10f;
						}
						else
						{
							mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().volume = 1f;
						}
					}
				}

				// Spin on each axis grows with charge. At full charge the rates are 1.125, 2.325
				// and 3.3.
				mRotCont.XRot = ((15f * mrNormalisedPower) * 0.075f);
				mRotCont.YRot = ((31f * mrNormalisedPower) * 0.075f);
				mRotCont.ZRot = ((44f * mrNormalisedPower) * 0.075f);

				if (mSegment.mbOutOfView == false)
				{
					ShowPowerBars();

					for (int n = 0; n < maPowerBars.Length; n++)
					{
						maPowerBars[n].transform.localScale = new Vector3(mrPowerBarLerp, 1f, 1f);
					}
				}
			}

			// The light reaches full range at 10% charge, scaled down by battery neighbours.
			// Example: 5% charge with 2 neighbours gives 4 × 0.667 × 0.5, about 1.33.
			float targetLight = mrNormalisedPower * 10f;
			if(targetLight > 1f)
			{
				targetLight = 1f;
			}
			StatusLight.range = 4f * mrLightScalar * targetLight;

			// Decide on light visibility.
			bool bWantsLight = true;
			if (mbIsBehindPlayer && mDistanceToPlayer > StatusLight.range)
			{
				bWantsLight = false;
			}
			if (mVectorToPlayer.y > 16f || mVectorToPlayer.y < -16f)
			{
				bWantsLight = false;
			}
			if (mDistanceToPlayer > 64f)
			{
				bWantsLight = false;
			}
			if (StatusLight.range < 0.1f)
			{
				bWantsLight = false;
			}
			StatusLight.enabled = bWantsLight;
		}
	}

	public override bool ShouldSave()
	{
		return true;
	}

	public override void Write( BinaryWriter writer )
	{
		// The layout is the current power, an int 0, then six floats of 999. Read consumes the int
		// as a fourth float-sized value.
		writer.Write(mrCurrentPower);

		writer.Write(0);

		float transferBias = 999f;
		writer.Write(transferBias);
		writer.Write(transferBias);
		writer.Write(transferBias);
		writer.Write(transferBias);
		writer.Write(transferBias);
		writer.Write(transferBias);
	}

	public override void Read( BinaryReader reader, int entityVersion )
	{
		// Skips the seven four-byte values after the charge. It then clamps the charge to this
		// tier's capacity and rebuilds the derived fields.
		mrCurrentPower = reader.ReadSingle();

		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();

		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();

		if ( mrCurrentPower > mrMaxPower )
		{
			mrCurrentPower = mrMaxPower;
		}

		mrNormalisedPower = mrCurrentPower / mrMaxPower;
		mrPowerSpareCapacity = mrMaxPower - mrCurrentPower;
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	public float GetRemainingPowerCapacity()
	{
		return mrMaxPower - mrCurrentPower;
	}

	public float GetMaximumDeliveryRate()
	{
		// Unlimited except on tier lValue 3, where consumers pulling from this battery take at
		// most 100 per transfer.
		return mrMaxDeliveryRate;
	}

	public float GetMaxPower()
	{
		return mrMaxPower;
	}

	// Returns true if it accepted the power.
	public bool DeliverPower( float amount )
	{
		// There is no partial delivery: an amount over the free space is refused whole.
		if (amount > GetRemainingPowerCapacity())
		{
			return false;
		}

		mrCurrentPower += amount;
		MarkDirtyDelayed();
		return true;
	}
	public bool WantsPowerFromEntity( SegmentEntity entity )
	{
		return true;
	}

    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        HolobaseEntityCreationParameters Params = new HolobaseEntityCreationParameters(this);
        Params.RequiresUpdates = true;
        Params.AddVisualisation(holobase.PowerStorage);
        return holobase.CreateHolobaseEntity(Params);
    }

    public override void HolobaseUpdate(Holobase holobase, HoloMachineEntity holoMachineEntity)
    {
        // Rounds the charge down to tenths for the hologram's green channel. Example: 0.47 becomes
        // 4 steps, which gives 0.4.
        float level = mrNormalisedPower;
        int steps = (int)(level * 10.0f);
        level = (float)steps / 10.0f;

        holobase.SetColour(holoMachineEntity.VisualisationObjects[0], new UnityEngine.Color(0.0f, level, 1.0f));
    }
}
