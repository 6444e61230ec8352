/*
 * Handles the player's digging in survival mode. Each Dig call reads the block picker's selection
 * and turns away valuable machines unless Left Shift is held, and blocks harder than the limit. It
 * then either wears down a resource block's value or removes a normal block outright. Holding Fast
 * Build spends suit power to drive the beam, lets resource swings happen on every call and charges
 * mrSuperDigPulse. Successful extraction rolls add to mnAccumulatedOre, which
 * ConsiderDroppingAccumulatingOre turns into dropped stacks when the target block changes or the
 * pulse fills, and FinishedSuperDig forces the same drop.
 */
using System;
using UnityEngine;

#pragma warning disable CS1591, CS0168, CS0219, CS0414, CS0108

public partial class SurvivalDigScript : MonoBehaviour
{
	public const float TRACE_STEP_SIZE = 0.25f;

	public const int MAX_TRACE_STEPS = 8;

	/// <summary>
	/// Added to the beam audio pitch. Each drop raises it by 0.1, but a drop caused by moving to a
	/// new block restarts it at 0.1. Update zeroes it once the beam delay has run out.
	/// </summary>
	private float mrDigPitchOffset;

	private GameObject SuperDigObj;

	private GameObject LaserDrillEmission;

	private AudioSource SuperDigPulseFX;

	private ParticleSystem SuperDigParticles;

	private ParticleSystem SuperDigNanoEffect;

	private ParticleSystem DigParticles;

	private ParticleSystem SuperDigOrePulseParticles;

	private ParticleSystem DigDust;

	public LocalPlayerScript mOwner;

	private float mrSwingSpeed = 0.25f;

	/// <summary>
	/// Time the beam stays visible after the last powered Fast Build call; Update hides the beam
	/// when it reaches zero.
	/// </summary>
	private float mrSuperDigDelay = 0.1f;

	private float mrSuperDigCost = 45f;

	/// <summary>
	/// Rises by one per second in Update and resets to zero on a successful extraction. A swing
	/// succeeds when an integer roll from 0 to 29 is below it, so a value of 3 gives rolls 0, 1 and
	/// 2, which is a 10% chance.
	/// </summary>
	private float mrSuccessProbability;

	private float mrValRate = 0.16666667f;

	/// <summary>
	/// Counts down in Update; Dig only swings once it is no longer positive.
	/// </summary>
	private float mrSwingTimer;

	public float PulseLength = 2f;

	/// <summary>
	/// True only for a Dig call in which Fast Build was powered. It suppresses rubble drops and
	/// gives non-ore digs a 0.1 second cooldown.
	/// </summary>
	private bool lbSuperBuilding;

	public static float SUPERDIG_ORE_PER_SECOND = 2.5f;

	public static SurvivalDigScript instance;

	/// <summary>
	/// Block coordinates last seen by ConsiderDroppingAccumulatingOre; a change in any of them
	/// triggers a drop.
	/// </summary>
	private long PreviousX;

	private long PreviousY;

	private long PreviousZ;

	/// <summary>
	/// Type and value of the block targeted by the latest Dig; used for the type of dropped ore and
	/// for the particle texture.
	/// </summary>
	private ushort lDigTarget;

	private ushort lVal;

	/// <summary>
	/// Pulse charge in seconds, capped at PulseLength; it scales the beam width, the audio and the
	/// extra ore in a drop.
	/// </summary>
	private float mrSuperDigPulse;

	private int mnAccumulatedOre;

	public static int mnHardnessLimit = 150;

	/// <summary>
	/// Only decreases during a swing, by that frame's deltaTime, and gates how often a resource
	/// block's value is reduced.
	/// </summary>
	private float mrValDebounceTimer;



	private void Start()
	{
		// Outside survival mode this returns before any lookup, so instance stays unset and the
		// effect fields stay null.
		if(WorldScript.meGameMode != eGameMode.eSurvival)
		{
			return;
		}
		SuperDigObj = GameObject.Find("SuperDigObj");
		if(SuperDigObj != null)
		{
			SuperDigPulseFX = SuperDigObj.GetComponent<AudioSource>();
			if(SuperDigPulseFX == null)
			{
				Debug.LogError("Error, superdig has no attached audio!");
			}
			SuperDigObj.SetActive(false);
			LaserDrillEmission = GameObject.Find("LaserDrillEmission");
			LaserDrillEmission.GetComponent<Light>().enabled = false;
		}
		SuperDigParticles = GameObject.Find("Super Dig Particles").GetComponent<ParticleSystem>();
		SuperDigNanoEffect = GameObject.Find("SuperDigNanoEffect").GetComponent<ParticleSystem>();
		DigParticles = GameObject.Find("BlockDeleteParticles").GetComponent<ParticleSystem>();
		DigDust = GameObject.Find("DigDust").GetComponent<ParticleSystem>();
		SuperDigOrePulseParticles = GameObject.Find("SuperDigOrePulseParticles").GetComponent<ParticleSystem>();
		instance = this;
	}



	private void Update()
	{
		mrSwingTimer -= Time.deltaTime;
		mrSuccessProbability += Time.deltaTime;
		// While the beam delay runs, one particle is emitted per frame and the pulse decay below
		// is skipped.
		if(mrSuperDigDelay > 0f)
		{
			mrSuperDigDelay -= Time.deltaTime;
			SuperDigParticles.Emit(1);
			if(mrSuperDigDelay <= 0f && SuperDigObj != null)
			{
				SuperDigObj.SetActive(false);
				LaserDrillEmission.GetComponent<Light>().enabled = false;
			}
			return;
		}
		// Decays by 5% per frame, so at 60 frames per second the charge halves in about 13.5
		// frames.
		mrSuperDigPulse *= 0.95f;
		mrDigPitchOffset = 0f;
	}



	/// <summary>
	/// Forces out pending ore and sets the swing timer negative so the next Dig swings at once;
	/// pulse charge alone does not drop anything here.
	/// </summary>
	public void FinishedSuperDig()
	{
		if(mnAccumulatedOre > 0)
		{
			ConsiderDroppingAccumulatingOre(lbForceDrop: true);
		}
		mrSwingTimer = -1f;
	}

	private void ConsiderDroppingAccumulatingOre(bool lbForceDrop)
	{
		// Without force, returns unless the selected block differs from the stored one, so ore
		// gathered on one block drops once the player targets another.
		if(!lbForceDrop && !(mOwner.mPlayerBlockPicker.selectBlockX != PreviousX) && !(mOwner.mPlayerBlockPicker.selectBlockY != PreviousY) && !(mOwner.mPlayerBlockPicker.selectBlockZ != PreviousZ))
		{
			return;
		}
		// The drop count adds the pulse charge to the per-swing tally: a full 2-second pulse at
		// 2.5 ore per second adds 5 stacks, and a pulse under 0.4 seconds adds none.
		mnAccumulatedOre += (int)(mrSuperDigPulse * SUPERDIG_ORE_PER_SECOND);
		if(mnAccumulatedOre > 0)
		{
			// All stacks share one spawn point, and each gets its own random backward, upward and
			// sideways throw.
			CalculateItemSpawnLocation(out var lnX, out var lnY, out var lnZ, out var loInternalOffset);
			for(int i = 0; i < mnAccumulatedOre; i++)
			{
				Vector3 force = -mOwner.mForwards * 2f * UnityEngine.Random.Range(0.1f, 0.9f) + Vector3.up * UnityEngine.Random.Range(0.75f, 1.5f);
				force += mOwner.mRight * UnityEngine.Random.Range(-0.9f, 0.9f);
				DroppedItemData lNetworkDroppedItemData = ItemManager.DropNewCubeStack(lDigTarget, 0, 1, lnX, lnY, lnZ, force);
				lNetworkDroppedItemData.mBlockInternalOffset = loInternalOffset;
			}
			Debug.Log("Dropping " + mnAccumulatedOre + " accumulated ore");
			Vector3 loTemp = new Vector3(0.5f, 0.5f, 0.5f);
			Vector3 lvParticlePos = mOwner.mPlayerBlockPicker.selectBlockPos + loTemp;
			Vector2 lvTextureOffset = Vector2.zero;
			int topTexture = TerrainData.GetTopTexture(lDigTarget, lVal);
			Rect terrainUV = TerrainUV.GetTerrainUV(topTexture);
			lvTextureOffset.x = terrainUV.x;
			lvTextureOffset.y = terrainUV.y;
			SuperDigOrePulseParticles.GetComponent<Renderer>().material.SetTextureOffset("_MainTex", lvTextureOffset);
			SuperDigOrePulseParticles.transform.position = lvParticlePos;
			SuperDigOrePulseParticles.Emit(150);
			DigDust.transform.position = lvParticlePos;
			DigDust.Emit(75);
			AudioHUDManager.instance.DeleteRubble(WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos);
			mrSuperDigPulse = 0f;
			mnAccumulatedOre = 0;
		}
		// Coordinates and pulse are recorded or cleared even when nothing was dropped.
		PreviousX = mOwner.mPlayerBlockPicker.selectBlockX;
		PreviousY = mOwner.mPlayerBlockPicker.selectBlockY;
		PreviousZ = mOwner.mPlayerBlockPicker.selectBlockZ;
		mrSuperDigPulse = 0f;
		if(!lbForceDrop)
		{
			mrDigPitchOffset = 0f;
		}
		mrDigPitchOffset += 0.1f;
	}

	public void Dig()
	{
		// Runs before lDigTarget is refreshed below, so a drop here uses the type of the block dug
		// previously.
		if(mrSuperDigPulse > PulseLength)
		{
			ConsiderDroppingAccumulatingOre(lbForceDrop: true);
			mrSuperDigPulse = 0f;
		}
		else
		{
			ConsiderDroppingAccumulatingOre(lbForceDrop: false);
		}
		lbSuperBuilding = false;
		lDigTarget = mOwner.mPlayerBlockPicker.selectBlockType;
		lVal = mOwner.mPlayerBlockPicker.selectBlockValue;
		bool lbIsResource = BuildPermissionScript.IsResource(lDigTarget);
		bool lbValuableMachine = false;
		if(CubeHelper.IsMultiBlockMachine(lDigTarget))
		{
			lbValuableMachine = true;
		}
		if(lDigTarget == 537)
		{
			lbValuableMachine = true;
		}
		if(lbValuableMachine && !Input.GetKey(KeyCode.LeftShift))
		{
			AudioHUDManager.instance.HUDFailAlt();
			if(CubeHelper.IsMultiBlockMachine(lDigTarget))
			{
				UIManager.instance.SetInfoText("Hold Left-Shift to dismantle MultiBlock Machines!", 2f, false);
			}
			string lText = "Valuable machine!";
			if(CubeHelper.IsMultiBlockMachine(lDigTarget))
			{
				lText = "Multiblock machine!";
			}
			if(lDigTarget == 537)
			{
				lText = "Quarry!";
			}
			Vector3 lvOffset = new Vector3(0.5f, 1f, 0.5f);
			Vector3 lvPos = mOwner.mPlayerBlockPicker.selectBlockPos + lvOffset;
			// One time in ten, a hint replaces the label.
			if(UnityEngine.Random.Range(0, 10) == 0)
			{
				FloatingCombatTextManager.instance.QueueText(lvPos - mOwner.mPlayer.mForward * 0.1f, 1.5f, "Hold LeftShift to break this!", Color.cyan, 1.5f);
			}
			else
			{
				FloatingCombatTextManager.instance.QueueText(lvPos, 1.05f, lText, Color.red, 1f);
			}
			return;
		}
		if(!CheckHardness(lDigTarget, lVal))
		{
			AudioHUDManager.instance.HUDFailAlt();
			UIManager.instance.SetInfoText("This is too hard!\nYou're going to need to upgrade the Build Gun further!", 1f, false);
			return;
		}
		if(Input.GetButton("Fast Build"))
		{
			// Cost is 45 per second scaled by deltaTime, for example 0.75 in a 1/60 second frame;
			// the remaining power must exceed that frame's cost.
			if(SurvivalPowerPanel.mrSuitPower > mrSuperDigCost * Time.deltaTime)
			{
				SurvivalPowerPanel.mrSuitPower -= mrSuperDigCost * Time.deltaTime;
				if(lbIsResource)
				{
					// Clearing the swing timer lets resource blocks swing on every powered call.
					mrSwingTimer = 0f;
				}
				if(mrSuccessProbability < 3f)
				{
					mrSuccessProbability = 3f;
				}
				lbSuperBuilding = true;
				mrSuperDigDelay = 0.1f;
				SuperDigObj.SetActive(value: true);
				LaserDrillEmission.GetComponent<Light>().enabled = true;
				// The beam is placed at the midpoint between the block centre and the emitter,
				// moving a quarter of the way there each call.
				Vector3 lvBeamCentre = mOwner.mPlayerBlockPicker.selectBlockPos + new Vector3(0.5f, 0.5f, 0.5f);
				SuperDigNanoEffect.transform.position = lvBeamCentre;
				SuperDigNanoEffect.Emit(1);
				lvBeamCentre += LaserDrillEmission.transform.position;
				lvBeamCentre /= 2f;
				SuperDigObj.transform.rotation = Quaternion.identity;
				SuperDigObj.transform.LookAt(LaserDrillEmission.transform.position);
				Vector3 lvBeam = mOwner.mPlayerBlockPicker.selectBlockPos - LaserDrillEmission.transform.position;
				float magnitude = lvBeam.magnitude;
				SuperDigObj.transform.position += (lvBeamCentre - SuperDigObj.transform.position) / 4f;
				// The target width is 0.25 times the pulse, for example 0.5 at a full 2 second
				// pulse, and the target length is half the emitter distance; the scale eases
				// toward these at 15 times deltaTime.
				Vector3 b = new Vector3(0.25f * mrSuperDigPulse, 0.25f * mrSuperDigPulse, magnitude / 2f);
				SuperDigObj.transform.localScale += (b - SuperDigObj.transform.localScale) * Time.deltaTime * 15f;
				mrSuperDigPulse += Time.deltaTime;
				if(mrSuperDigPulse > PulseLength)
				{
					mrSuperDigPulse = PulseLength;
				}
				// For example, with the pulse at 1 the pitch is 1.5 plus the offset.
				SuperDigPulseFX.pitch = mrSuperDigPulse + 0.5f + mrDigPitchOffset;
				SuperDigPulseFX.volume = mrSuperDigPulse + 0.5f;
				// Reaching the cap forces a drop, which resets the pulse, so holding Fast Build
				// drops ore about every PulseLength seconds.
				if(mrSuperDigPulse >= PulseLength)
				{
					ConsiderDroppingAccumulatingOre(lbForceDrop: true);
				}
			}
			else
			{
				SuperDigObj.SetActive(value: false);
				if(mrSuperDigPulse > PulseLength)
				{
					ConsiderDroppingAccumulatingOre(lbForceDrop: true);
				}
			}
		}
		else
		{
			SuperDigObj.SetActive(value: false);
			if(mrSuperDigPulse > PulseLength)
			{
				ConsiderDroppingAccumulatingOre(lbForceDrop: true);
			}
		}
		if(!(mrSwingTimer > 0f))
		{
			mrSwingTimer = mrSwingSpeed;
			mrValDebounceTimer -= Time.deltaTime;
			if(lbIsResource)
			{
				if(mrValDebounceTimer < 0f)
				{
					// The floor value is 0 when players may dig ore and 1 otherwise.
					ushort lFloorVal = 0;
					if(!SurvivalData.CanPlayerDigOre)
					{
						lFloorVal = 1;
					}
					// At the floor, the block is removed and dropped only when ore digging is
					// allowed; either way the call returns before the extraction roll.
					if(lVal == lFloorVal)
					{
						if(SurvivalData.CanPlayerDigOre)
						{
							mOwner.mBuilder.Dig(mOwner.mPlayerBlockPicker.selectBlockSegment, mOwner.mPlayerBlockPicker.selectBlockX, mOwner.mPlayerBlockPicker.selectBlockY, mOwner.mPlayerBlockPicker.selectBlockZ);
							ItemManager.DropNewCubeStack(mOwner.mPlayerBlockPicker.selectBlockType, mOwner.mPlayerBlockPicker.selectBlockValue, 1, mOwner.mPlayerBlockPicker.selectBlockX, mOwner.mPlayerBlockPicker.selectBlockY, mOwner.mPlayerBlockPicker.selectBlockZ, -mOwner.mForwards * 2f * 2f);
						}
						return;
					}
					if(lVal > 16484)
					{
						lVal = 16484;
					}
					ushort lValStep = 25;
					if(PlayerInventory.mbPlayerHasMK2BuildGun)
					{
						lValStep = 100;
					}
					// For example, with a step of 25, a value of 60 becomes 35, while a value of
					// 20 goes straight to the floor.
					if(lVal <= lValStep)
					{
						lVal = lFloorVal;
					}
					else
					{
						lVal -= lValStep;
					}
					mrValDebounceTimer = mrValRate;
					if(lVal < lFloorVal)
					{
						lVal = lFloorVal;
					}
					long mnX = mOwner.mPlayerBlockPicker.selectBlockX;
					long mnY = mOwner.mPlayerBlockPicker.selectBlockY;
					long mnZ = mOwner.mPlayerBlockPicker.selectBlockZ;
					// The value reduction is applied by rebuilding the same block type with the
					// lowered value.
					mOwner.mBuilder.BuildImmediate(mnX, mnY, mnZ, lDigTarget, lVal);
				}
				// This roll runs on every resource swing, even when the debounce skipped the value
				// reduction.
				Vector3 lvTextOffset = new Vector3(0.5f, 1f, 0.5f);
				int lnRollRange = 30;
				float lrRoll = UnityEngine.Random.Range(0, lnRollRange);
				if(lrRoll < mrSuccessProbability)
				{
					mrSuccessProbability = 0f;
					mnAccumulatedOre++;
					lvTextOffset.y += 0.125f;
				}
				else if(SurvivalData.GiveRubbleOnExtractionFail && !lbSuperBuilding)
				{
					CalculateItemSpawnLocation(out var lnX, out var lnY, out var lnZ, out var loInternalOffset);
					DroppedItemData lNetworkDroppedItemData = ItemManager.DropNewCubeStack(7, 0, 1, lnX, lnY, lnZ, -mOwner.mForwards * 2f * 2f);
					if(lNetworkDroppedItemData == null)
					{
						Debug.LogError("Error, Dig failed to generate a droppeditem!");
					}
					lNetworkDroppedItemData.mBlockInternalOffset = loInternalOffset;
					// The floating text is shown only while the base is unthreatening.
					if(MobSpawnManager.mbBaseIsUnthreatening)
					{
						Vector3 lvTextPos = mOwner.mPlayerBlockPicker.selectBlockPos + lvTextOffset;
						if(UnityEngine.Random.Range(0, 10) == 0)
						{
							FloatingCombatTextManager.instance.QueueText(lvTextPos - mOwner.mPlayer.mForward * 0.1f, 1.5f, "Use Left Ctrl to SuperDig!", Color.cyan, 1.5f);
						}
						else
						{
							FloatingCombatTextManager.instance.QueueText(lvTextPos, 1.05f, "Rubble!", Color.red, 1f);
						}
					}
					ARTHERPetSurvival.mbRubbleSpawned = true;
					AudioHUDManager.instance.HUDFailAlt();
				}
			}
			else
			{
				DoNonOreDig();
			}
		}
	}

	/// <summary>
	/// Removes a normal block and drops it if ShouldDropBlock allows; craftable blocks are thrown
	/// at half force (1 instead of 2). It also emits particles textured with the block's top
	/// texture, plays the delete sound and counts the block in the player's stats.
	/// </summary>
	private void DoNonOreDig()
	{
		if(lbSuperBuilding)
		{
			// Under Fast Build the cooldown is 0.1 seconds instead of the usual 0.25.
			mrSwingTimer = 0.1f;
		}
		mOwner.mBuilder.Dig(mOwner.mPlayerBlockPicker.selectBlockSegment, mOwner.mPlayerBlockPicker.selectBlockX, mOwner.mPlayerBlockPicker.selectBlockY, mOwner.mPlayerBlockPicker.selectBlockZ);
		Vector3 loTemp = new Vector3(0.5f, 1f, 0.5f);
		float lrThrowForce = 2f;
		if(CraftingManager.IsCraftable(lDigTarget))
		{
			lrThrowForce *= 0.5f;
		}
		if(BuildPermissionScript.ShouldDropBlock(lDigTarget))
		{
			ItemManager.DropNewCubeStack(mOwner.mPlayerBlockPicker.selectBlockType, mOwner.mPlayerBlockPicker.selectBlockValue, 1, mOwner.mPlayerBlockPicker.selectBlockX, mOwner.mPlayerBlockPicker.selectBlockY, mOwner.mPlayerBlockPicker.selectBlockZ, -mOwner.mForwards * lrThrowForce);
		}
		Vector3 lvParticlePos = mOwner.mPlayerBlockPicker.selectBlockPos + loTemp;
		Vector2 lvTextureOffset = Vector2.zero;
		int topTexture = TerrainData.GetTopTexture(lDigTarget, lVal);
		Rect terrainUV = TerrainUV.GetTerrainUV(topTexture);
		lvTextureOffset.x = terrainUV.x;
		lvTextureOffset.y = terrainUV.y;
		DigParticles.GetComponent<Renderer>().material.SetTextureOffset("_MainTex", lvTextureOffset);
		DigParticles.transform.position = lvParticlePos;
		DigParticles.Emit(30);
		AudioHUDManager.instance.Delete(WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos);
		mOwner.mStats.DeleteABlock();
		if(mOwner.mPlayer.mWorkshop != null)
		{
			LocalPlayerScript.mbWorkshopPreviewDirty = true;
		}
	}

	public void RockDig(Vector3 lPos)
	{
		DigParticles.transform.position = lPos;
		DigParticles.Emit(30);
	}

	/// <summary>
	/// Passes when hardness is at or under the static limit: with the limit at 150, hardness 150
	/// passes and 151 fails. The parameter shadows the field of the same name.
	/// </summary>
	public bool CheckHardness(ushort lDigTarget, ushort lValue)
	{
		return mnHardnessLimit >= TerrainData.GetHardness(lDigTarget, lValue);
	}

}
