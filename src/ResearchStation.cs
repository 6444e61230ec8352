/*
 * Stores up to 1500 units of power delivered through the PowerConsumerInterface methods, persists
 * only that stored amount, and shows tutorial marker effects above itself in survival mode.
 * WantsPowerFromEntity sets the delivery rate that GetMaximumDeliveryRate then reports, so the
 * reported rate depends on the last entity that asked. UnityUpdate creates and destroys the
 * tutorial effects to follow the tutorial state, and DropGameObject removes them together with the
 * model.
 */
using System;
using System.IO;
using UnityEngine;

public class ResearchStation : MachineEntity, PowerConsumerInterface
{
	public const float POWER_TRANSFER_RATE = 25f;

	public float mrMaxPower = 1500f;

	public float mrCurrentPower;

	private bool mbLinkedToGO;

	private GameObject TutorialEffect;

	private GameObject ScanTutorialEffect;

	/// <summary>
	/// Set only by WantsPowerFromEntity, and stays 0 until that has been called.
	/// </summary>
	private float mrCurrentTransferRate;

	public ResearchStation(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue) : base(eSegmentEntity.ResearchStation, SpawnableObjectEnum.ResearchStation, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		this.mbNeedsUnityUpdate = true;
	}

	public override bool ShouldSave()
	{
		return true;
	}

	public override void Write(BinaryWriter writer)
	{
		// The save layout is a single float, and Read must consume exactly the same.
		writer.Write(this.mrCurrentPower);
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		this.mrCurrentPower = reader.ReadSingle();
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	public override void DropGameObject()
	{
		base.DropGameObject();
		this.mbLinkedToGO = false;
		if (this.TutorialEffect != null)
		{
			UnityEngine.Object.Destroy(this.TutorialEffect);
			this.TutorialEffect = null;
		}
		if (this.ScanTutorialEffect != null)
		{
			UnityEngine.Object.Destroy(this.ScanTutorialEffect);
			this.ScanTutorialEffect = null;
		}
	}

	public override void UnityUpdate()
	{
		if (!this.mbLinkedToGO)
		{
			if (this.mWrapper == null || !this.mWrapper.mbHasGameObject)
			{
				return;
			}
			// Once linked, later frames skip the wrapper check until DropGameObject clears the
			// flag.
			this.mbLinkedToGO = true;
		}
		if (WorldScript.meGameMode == eGameMode.eSurvival)
		{
			if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.ResearchSomething)
			{
				if (this.TutorialEffect == null)
				{
					// The marker is placed two units above the first model object, created once
					// and kept until the tutorial state moves on.
					this.TutorialEffect = UnityEngine.Object.Instantiate(SurvivalSpawns.instance.ResearchSomething, this.mWrapper.mGameObjectList[0].gameObject.transform.position + Vector3.up + Vector3.up, Quaternion.identity) as GameObject;
					this.TutorialEffect.SetActive(true);
				}
			}
			else if (this.TutorialEffect != null)
			{
				UnityEngine.Object.Destroy(this.TutorialEffect);
				this.TutorialEffect = null;
			}
		}
		if (WorldScript.meGameMode == eGameMode.eSurvival)
		{
			if (SurvivalPlayerScript.meTutorialState == SurvivalPlayerScript.eTutorialState.ScanSomething)
			{
				if (this.ScanTutorialEffect == null)
				{
					this.ScanTutorialEffect = (UnityEngine.Object.Instantiate(SurvivalSpawns.instance.ScanSomething, this.mWrapper.mGameObjectList[0].gameObject.transform.position + Vector3.up + Vector3.up, Quaternion.identity) as GameObject);
					this.ScanTutorialEffect.SetActive(true);
				}
			}
			else if (this.ScanTutorialEffect != null)
			{
				UnityEngine.Object.Destroy(this.ScanTutorialEffect);
				this.ScanTutorialEffect = null;
			}
		}
	}

	public float GetRemainingPowerCapacity()
	{
		return this.mrMaxPower - this.mrCurrentPower;
	}

	public float GetMaximumDeliveryRate()
	{
		return this.mrCurrentTransferRate;
	}

	public float GetMaxPower()
	{
		return this.mrMaxPower;
	}

	public bool DeliverPower(float amount)
	{
		if (amount > this.GetRemainingPowerCapacity())
		{
			return false;
		}
		this.mrCurrentPower += amount;
		return true;
	}

	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		this.mrCurrentTransferRate = 25f;
		// The rate drops to 2 when a hub below half its power feeds a station already holding over
		// 200, and is 25 otherwise; e.g. a hub at 40% feeding a station with 300 stored gets 2.
		if (entity.mType == eSegmentEntity.CentralPowerHub && this.mrCurrentPower > 200f && ((entity as CentralPowerHub).mrNormalisedPower < 0.5f))
		{
			this.mrCurrentTransferRate = 2f;
		}
		return true;
	}

	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		HolobaseEntityCreationParameters holobaseEntityCreationParameters = new HolobaseEntityCreationParameters(this);
		HolobaseVisualisationParameters holobaseVisualisationParameters = holobaseEntityCreationParameters.AddVisualisation(holobase.mPreviewCube);
		// Shown in the holobase as the preview cube tinted blue.
		holobaseVisualisationParameters.Color = Color.blue;
		return holobase.CreateHolobaseEntity(holobaseEntityCreationParameters);
	}
}
