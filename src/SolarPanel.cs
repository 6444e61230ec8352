/*
 * Generates power from sunlight and stores it, in a standard or an organic variant chosen by the
 * cube value. An upright panel first scans the cubes straight above it, a few per low-frequency
 * tick, and produces power only after the scan finds a clear sky. A blocked result is cleared
 * every twentieth Unity frame so the scan runs again. LowFrequencyUpdate turns the sun angle into
 * power, capped at spare capacity, and reports it to game-wide stats. UnityUpdate tilts the panel
 * models by mbCollecting, set in the low-frequency pass, and hides them by distance, facing and
 * view.
 */
using System;
using System.IO;
using UnityEngine;

public class SolarPanel : GeneratorEntity
{
	public SolarPanel(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue) : base(eSegmentEntity.SolarPanel, SpawnableObjectEnum.SolarPanel_T1, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		this.mbNeedsLowFrequencyUpdate = true;
		this.mbNeedsUnityUpdate = true;
		this.mValue = lValue;
		this.mrMaxPower = 64f;
		this.mrTransferRate = 64f;
		this.mrSolarEfficiency = 9f;
		this.mrSolarRateScalar = 1f;
		// The organic variant raises capacity to 512 and rate to 72, and doubles efficiency to 18.
		if (this.mValue == SolarPanel.ORGANIC_SOLAR_VALUE)
		{
			this.mrMaxPower = 512f;
			this.mrTransferRate = 72f;
			this.mrSolarEfficiency = 18f;
			this.mrSolarRateScalar = 1f;
		}
		// MiniWorld skips the sky scan by marking it done, and multiplies the rate scalar by 100.
		if (WorldScript.meGameMode == eGameMode.eMiniWorld)
		{
			this.mrTransferRate = 1600f;
			this.mrSolarRateScalar = 100f;
			this.mbCheckedSolar = true;
		}
		else
		{
			Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eVitaminDDeficiency);
		}
		// Rotates up by the placement flags; a panel counts as upright when its up axis still
		// points mostly skyward, with y above 0.1.
		Vector3 vector = SegmentCustomRenderer.GetRotationQuaternion(flags) * Vector3.up;
		vector.Normalize();
		if (vector.y > 0.1f)
		{
			this.mbUpright = true;
		}
		else
		{
			this.mbUpright = false;
		}
		// Difficulty bonuses stack: with both easy power and rush mode the scalar is 2.5 * 3.5 =
		// 8.75.
		this.mrPowerGenerationScalar = 1f;
		if (DifficultySettings.mbEasyPower)
		{
			this.mrPowerGenerationScalar *= 2.5f;
		}
		if (DifficultySettings.mbRushMode)
		{
			this.mrPowerGenerationScalar *= 3.5f;
		}
	}

	public override void SpawnGameObject()
	{
		// Picks the model by variant before the base spawns it.
		if (this.mValue == 0)
		{
			this.mObjectType = SpawnableObjectEnum.SolarPanel_T1;
		}
		if (this.mValue == SolarPanel.ORGANIC_SOLAR_VALUE)
		{
			this.mObjectType = SpawnableObjectEnum.SolarPanel_Organic;
		}
		base.SpawnGameObject();
	}

	public override void DropGameObject()
	{
		base.DropGameObject();
		this.mbLinkedToGO = false;
	}

	public override void UnitySuspended()
	{
		this.mbLinkedToGO = false;
		// Dropping the panel references makes UnityUpdate relink them from the model next time it
		// links.
		this.maPanels = null;
	}

	private void ConfigLOD()
	{
		// Beyond 32 units all panel objects are hidden; the flags make SetActive run only when the
		// state changes.
		if (this.mDistanceToPlayer > 32f)
		{
			if (!this.mbDistant)
			{
				this.mbDistant = true;
				for (int i = 0; i < this.maPanels.Length; i++)
				{
					this.maPanels[i].SetActive(false);
				}
			}
		}
		else if (this.mbDistant)
		{
			this.mbDistant = false;
			for (int j = 0; j < this.maPanels.Length; j++)
			{
				this.maPanels[j].SetActive(true);
			}
		}
		if (!this.mbDistant)
		{
			// Panels behind the player, where the dot product is below 0, are also hidden, except
			// within 4 units.
			if (this.mDotWithPlayerForwards < 0f && this.mDistanceToPlayer > 4f)
			{
				if (!this.mbIsBehindPlayer)
				{
					this.mbIsBehindPlayer = true;
					for (int k = 0; k < this.maPanels.Length; k++)
					{
						this.maPanels[k].SetActive(false);
					}
				}
			}
			else if (this.mbIsBehindPlayer)
			{
				this.mbIsBehindPlayer = false;
				for (int l = 0; l < this.maPanels.Length; l++)
				{
					this.maPanels[l].SetActive(true);
				}
			}
		}
	}

	public override void UnityUpdate()
	{
		this.mnUpdates++;
		if (!this.mbLinkedToGO)
		{
			if (this.mWrapper == null || !this.mWrapper.mbHasGameObject)
			{
				return;
			}
			if (this.mWrapper.mGameObjectList == null)
			{
				Debug.LogError("Solar missing game object #0?");
			}
			if (this.mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("Solar missing game object #0 (GO)?");
			}
			GameObject gameObject = this.mWrapper.mGameObjectList[0].gameObject;
			CPH_SolarPanel[] componentsInChildren = gameObject.GetComponentsInChildren<CPH_SolarPanel>();
			this.maPanels = new GameObject[componentsInChildren.Length];
			for (int i = 0; i < componentsInChildren.Length; i++)
			{
				this.maPanels[i] = componentsInChildren[i].gameObject;
			}
			this.mbLinkedToGO = true;
		}
		// ConfigLOD runs before the sky checks, so visibility stays current even while the panel
		// is blocked or unchecked.
		this.ConfigLOD();
		if (!this.mbCheckedSolar)
		{
			return;
		}
		if (this.mbSolarBlocked)
		{
			// Every 20th frame a blocked panel resets the scan, so it starts again from the cube
			// just above.
			if (this.mnUpdates % 20 == 0)
			{
				this.mbSolarBlocked = false;
				this.mbCheckedSolar = false;
				this.mnSolarCheckLength = 0;
			}
			return;
		}
		// While its segment is out of view the whole model is deactivated once, and reactivated on
		// return.
		if (this.mSegment.mbOutOfView)
		{
			if (!this.mbDisabledRenderer)
			{
				this.mWrapper.mGameObjectList[0].gameObject.SetActive(false);
				this.mbDisabledRenderer = true;
			}
			return;
		}
		if (this.mbDisabledRenderer)
		{
			this.mbDisabledRenderer = false;
			this.mWrapper.mGameObjectList[0].gameObject.SetActive(true);
		}
		if (!this.mbSolarBlocked)
		{
			for (int j = 0; j < this.maPanels.Length; j++)
			{
				if (this.mbCollecting)
				{
					// Panels tilt up at 1 degree per second, or 10 when the sun angle is above
					// 0.5, until about 85 degrees.
					float d = 1f;
					if (SurvivalWeatherManager.mrSunAngle > 0.5f)
					{
						d = 10f;
					}
					if (this.maPanels[j].transform.rotation.eulerAngles.x < 85f)
					{
						this.maPanels[j].transform.eulerAngles += new Vector3(Time.deltaTime * d, 0f, 0f);
					}
				}
				else if (this.maPanels[j].transform.rotation.eulerAngles.x > 1f || this.maPanels[j].transform.rotation.eulerAngles.x > 270f)
				{
					// When not collecting, panels fold back at 10 degrees per second.
					this.maPanels[j].transform.eulerAngles -= new Vector3(Time.deltaTime * 10f, 0f, 0f);
				}
			}
		}
	}

	public override void LowFrequencyUpdate()
	{
		this.UpdatePlayerDistanceInfo();
		// Recomputed at the start of each tick so the collection step uses the current stored
		// power.
		this.mrNormalisedPower = this.mrCurrentPower / this.mrMaxPower;
		this.mrRemainingCapacity = this.mrMaxPower - this.mrCurrentPower;
		this.mrSparePowerCapacity = this.mrMaxPower - this.mrCurrentPower;
		if (!this.mbSolarBlocked && this.mbCheckedSolar)
		{
			float num = SurvivalWeatherManager.mrSunAngle;
			// Only the organic variant produces at night: a sun angle of -0.5 becomes 0.05, one
			// tenth of its magnitude.
			if (this.mValue == SolarPanel.ORGANIC_SOLAR_VALUE && num < 0f)
			{
				num /= 10f;
				num = -num;
			}
			if (num > 0f)
			{
				this.mbCollecting = true;
				// E.g. a standard panel with sun angle 1.0 and a 0.2 second tick gains 1 * 9 * 0.2
				// * 1.0 = 1.8, then multiplied by the difficulty scalar.
				float num2 = this.mrSolarRateScalar * this.mrSolarEfficiency * LowFrequencyThread.mrPreviousUpdateTimeStep * num;
				num2 *= this.mrPowerGenerationScalar;
				// Gain is capped at spare capacity, so a full panel records a last gain of 0.
				if (num2 > this.mrSparePowerCapacity)
				{
					num2 = this.mrSparePowerCapacity;
				}
				// Stored as a per-second rate: 1.8 over 0.2 seconds is 9.
				this.mrLastPowerGain = num2 / LowFrequencyThread.mrPreviousUpdateTimeStep;
				if (num2 > 0f && this.mrSparePowerCapacity >= num2)
				{
					this.mrCurrentPower += num2;
					this.mrNormalisedPower = this.mrCurrentPower / this.mrMaxPower;
					this.mrRemainingCapacity = this.mrMaxPower - this.mrCurrentPower;
					this.mrSparePowerCapacity = this.mrMaxPower - this.mrCurrentPower;
					GameManager.PowerGenerated(num2);
					GameManager.mrTotalSolarPower += num2;
					if (PlayerStats.mbCreated)
					{
						PlayerStats.instance.AddPowerToStats(num2);
					}
				}
			}
			else
			{
				this.mbCollecting = false;
			}
		}
		else
		{
			this.mbCollecting = false;
		}
		this.mrReadoutTick -= LowFrequencyThread.mrPreviousUpdateTimeStep;
		if (this.mrReadoutTick < 0f)
		{
			this.mrReadoutTick = 5f;
		}
		// Only upright panels scan, and mnSolarCheckLength persists, so each tick examines up to 8
		// more cubes above where the last tick stopped.
		if (this.mbUpright && !this.mbCheckedSolar && !this.mbSolarBlocked)
		{
			for (int i = 0; i < 8; i++)
			{
				this.mnSolarCheckLength++;
				long num3 = this.mnY + (long)this.mnSolarCheckLength;
				// A height below this bound ends the scan as blocked.
				if (num3 < 4611686017890516928L)
				{
					this.mbSolarBlocked = true;
					this.mbCheckedSolar = true;
					return;
				}
				ushort cube = WorldScript.instance.GetCube(this.mnX, num3, this.mnZ);
				// Any entity or solid cube above blocks the sun; reaching a NULL cube ends the
				// scan as clear, and other cubes let it continue.
				if (CubeHelper.HasEntity(cube))
				{
					this.mbCheckedSolar = true;
					this.mbSolarBlocked = true;
					break;
				}
				if (CubeHelper.IsCubeSolid(cube))
				{
					this.mbCheckedSolar = true;
					this.mbSolarBlocked = true;
					break;
				}
				if (cube == eCubeTypes.NULL)
				{
					this.mbCheckedSolar = true;
					this.mbSolarBlocked = false;
					break;
				}
			}
		}
		base.LowFrequencyUpdate();
	}

	public override bool ShouldSave()
	{
		return true;
	}

	public override void Write(BinaryWriter writer)
	{
		// Saves eight floats, stored power followed by seven zeros, which Read skips in the same
		// order.
		float value = 0f;
		writer.Write(this.mrCurrentPower);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
		writer.Write(value);
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		this.mrCurrentPower = reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		// Clamped to the current capacity, e.g. a saved 600 on a 512 panel loads as 512.
		if (this.mrCurrentPower > this.mrMaxPower)
		{
			this.mrCurrentPower = this.mrMaxPower;
		}
		this.mrNormalisedPower = this.mrCurrentPower / this.mrMaxPower;
		this.mrRemainingCapacity = this.mrMaxPower - this.mrCurrentPower;
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters holobaseEntityCreationParameters = new HolobaseEntityCreationParameters(this);
		holobaseEntityCreationParameters.RequiresUpdates = true;
		holobaseEntityCreationParameters.AddVisualisation(holobase.SolarPanel);
		return holobase.CreateHolobaseEntity(holobaseEntityCreationParameters);
	}

	public override void HolobaseUpdate(Holobase holobase, HoloMachineEntity holoMachineEntity)
	{
		// Colour shows state: red when blocked, cyan while collecting, dark blue otherwise.
		if (this.mbSolarBlocked)
		{
			holobase.SetColour(holoMachineEntity.VisualisationObjects[0], Color.red);
		}
		else if (this.mbCollecting)
		{
			holobase.SetColour(holoMachineEntity.VisualisationObjects[0], Color.cyan);
		}
		else
		{
			holobase.SetColour(holoMachineEntity.VisualisationObjects[0], new Color(0.1f, 0.1f, 0.75f));
		}
	}

	/// <summary>
	/// Cube value marking the organic variant; 0 is the standard panel.
	/// </summary>
	public static int ORGANIC_SOLAR_VALUE = 1;

	public float mrRemainingCapacity;

	public float mrSparePowerCapacity;

	public float mrNormalisedPower;

	/// <summary>
	/// True once the sky scan has finished; power generation requires it.
	/// </summary>
	public bool mbCheckedSolar;

	/// <summary>
	/// Number of cubes above already scanned; reset to 0 when a blocked result is retried.
	/// </summary>
	public int mnSolarCheckLength;

	public bool mbSolarBlocked;

	public bool mbCollecting;

	public bool mbUpright;

	private bool mbLinkedToGO;

	private GameObject[] maPanels;

	private float mrSolarEfficiency = 9f;

	private float mrSolarRateScalar = 1f;

	private float mrPowerGenerationScalar;

	private bool mbIsBehindPlayer;

	private bool mbDistant;

	/// <summary>
	/// Counts Unity frames and drives the every-20th-frame retry of a blocked scan.
	/// </summary>
	private int mnUpdates;

	private bool mbDisabledRenderer;

	private float mrReadoutTick;

	public float mrLastPowerGain;
}
