/*
 * Runs a machine that crafts one recipe, with definitions loaded from XML files and optional mod
 * files. The machine pulls ingredients from neighbouring storage hoppers and spends stored power
 * while crafting. It then pushes the crafted item back into a hopper. The static LoadEntries must
 * run before any machine is constructed, because the constructor's ConfigureFromValue reads the
 * lookup tables it fills. LowFrequencyUpdate drives the state machine (gather, craft, drop off),
 * while UnityUpdate only mirrors the current state into animations, particles and level-of-detail
 * objects. The two updates share meState, mrCraftingTimer and mrCurrentPower.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class GenericAutoCrafterNew : MachineEntity, PowerConsumerInterface  {
	/// <summary>
	/// States cycle eLookingForResources → eCrafting → eLookingToDropOffItem →
	/// eLookingForResources; eStartAnimation is only used as a sentinel for the previous Unity
	/// state.
	/// </summary>
	public enum eState {
		eStartAnimation,
		eLookingForResources,
		eCrafting,
		eLookingToDropOffItem
	};

	/// <summary>
	/// Every loaded definition in load order; ConfigureFromValue falls back to element 0, so at
	/// least one definition must load.
	/// </summary>
	public static List<GenericAutoCrafterDataEntry> mMachines = null;


	public eState meState = eState.eLookingForResources;
	public float mrPowerPerSecond = 64.0f;
	public float mrMaxPower =  128.0f;
	public float mrMaxTransferRate =  100.0f;

	/// <summary>
	/// Stored energy, raised by DeliverPower and drained each crafting update; capped by
	/// DeliverPower at mrMaxPower.
	/// </summary>
	public float mrCurrentPower;

	bool mbLinkedToGO = false;
	Animation mAnimation;
	string mLoadingAnimation;
	string mWorkingAnimation;
	string mUnloadingAnimation;

	public string CraftingString;
	GameObject DetailObject8m = null;
	GameObject DetailObject16m = null;
	GameObject DetailObject32m = null;
	GameObject DetailObjectFPSm = null;
	GameObject GenObject = null;
	GameObject GrowthObject = null;
	float GrowthScale = 0.0f;

	public GenericAutoCrafterDataEntry mMachine;
	public CraftData mRecipe;
	/// <summary>
	/// Seconds of crafting left; reset to the definition's CraftTime whenever the state becomes
	/// eCrafting, and only counts down while power is sufficient.
	/// </summary>
	public float mrCraftingTimer;
	/// <summary>
	/// Holds the finished item between SpawnItem and a hopper accepting it; null while gathering.
	/// </summary>
	ItemBase mCreatedItem = null;

	/// <summary>
	/// Zero for normal recipes; for optional-ingredient recipes it is the total count of any mix of
	/// the listed costs.
	/// </summary>
	int mnNeededOptionalItems = 0;

	bool mbHideObject = false;
	bool mbIsBehindPlayer = false;

	public ParticleSystem mCompletionParticles;
	public ParticleSystem mWorkParticles;
	float mrWorkParticleRate;
	public GameObject mWorkObject;

	/// <summary>
	/// Smoothed power draw: eases toward mrPowerPerSecond while crafting with power, and decays
	/// toward zero otherwise.
	/// </summary>
	public float mrPPS = 0.0f;
	public string mFriendlyName;
	public string mUIString;

	/// <summary>
	/// Last state applied to visuals; compared with meState so animations and completion particles
	/// fire once per transition.
	/// </summary>
	eState mPreviousStateUnity;

	public GenericAutoCrafterNew( Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
		:base( eSegmentEntity.GenericCraftingStationNew, SpawnableObjectEnum.Arachnid_Rock , x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mValue = lValue;
		meState = eState.eLookingForResources;
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;
		mCreatedItem = null;
		// Six slots, one per face neighbour; UpdateAttachedHoppers packs usable hoppers into the
		// front.
		maAttachedHoppers = new StorageHopper[6];
		ConfigureFromValue();
	}

	/// <summary>
	/// Keyed by XML file name without extension; mods use this key to override or to avoid
	/// collisions.
	/// </summary>
	public static Dictionary<string, GenericAutoCrafterDataEntry> mMachinesByKey = new Dictionary<string, GenericAutoCrafterDataEntry>();
	/// <summary>
	/// Keyed by the resolved cube value; filled only in the linking pass of LoadEntries and read by
	/// ConfigureFromValue and GetRecipeList.
	/// </summary>
	public static Dictionary<ushort, GenericAutoCrafterDataEntry> mMachinesByValue = new Dictionary<ushort, GenericAutoCrafterDataEntry>();

	public static void LoadEntries()
	{
		// Clearing both tables first keeps a reload from carrying over stale definitions.
		mMachines = new List<GenericAutoCrafterDataEntry>();
		mMachinesByKey.Clear();
		mMachinesByValue.Clear();

		string lRootPath = "Default" + Path.DirectorySeparatorChar + "Data" + Path.DirectorySeparatorChar + "GenericAutoCrafter";
		string[] laFiles = Directory.GetFiles( lRootPath, "*.xml" );

		foreach (string lPath in laFiles) 
		{
			string lsKey = Path.GetFileNameWithoutExtension(lPath);

			// Records which file is being parsed so parse errors elsewhere can report it.
			TerrainData.mXMLReadInProgress = lPath;
			GenericAutoCrafterDataEntry lEntry = ReadEntry(lPath);

			// Only base definitions are checked for duplicate Value; a duplicate throws and aborts
			// the whole load, unlike mod files below which are caught per file.
			for( int i = 0; i < mMachines.Count; i++) 
			{
				if (mMachines[i].Value == lEntry.Value) 
				{
					throw new AssertException("Duplicate value found in GAC machines: " + mMachines[i].FriendlyName + " and " + lEntry.FriendlyName );
					
				}
			}

			mMachines.Add(lEntry);
			mMachinesByKey.Add(lsKey, lEntry);


			Debug.Log("Loaded definition for GAC instance: " + lEntry.FriendlyName );
		}


		//mods
		foreach (ModConfiguration mod in ModManager.mModConfigurations.Mods)
		{
			string lsModGACPath = Path.Combine(Path.Combine(mod.Path, "Xml"), "GenericAutoCrafter");
			if (Directory.Exists(lsModGACPath))
			{
				string[] laiDefinitionFiles = Directory.GetFiles(lsModGACPath, "*.xml");
				foreach (string llPath in laiDefinitionFiles)
				{
					// Each mod file is wrapped separately so one bad file is logged and skipped
					// without stopping the rest.
					try
					{
						string lsKey = Path.GetFileNameWithoutExtension(llPath);
						OverrideGenericAutoCrafterDataEntry lEntry = ReadOverrideEntry(llPath);
						if (lEntry == null)
						{
							continue;
						}
						if (lEntry.IsOverride)
						{
							//Component is an override, so find the base and override
							GenericAutoCrafterDataEntry lBaseEntry;
							if (mMachinesByKey.TryGetValue(lsKey, out lBaseEntry))
							{
								lBaseEntry.ApplyOverrides(lEntry);
							}
							else
							{
								Debug.LogWarning("[Modding] Mod '" + mod.Id + "' version " + mod.Version
									+ " is attempting to override generic auto crafting machine '" + lsKey
									+ "' however this machine was not found. Override has been ignored, check mod dependencies.");
							}
						}
						else
						{
							//completely new machine
							if (!lsKey.Contains("."))
							{
								Debug.LogError("[Modding] Mod " + mod.Id + " version " + mod.Version + " is attempting to add a generic auto crafter with an invalid key (" + lsKey + "). Keys must start with your unique Author id, followed by a period (.), followed by the rest of the id.");
								continue;
							}
							if (lsKey.StartsWith("Example.", StringComparison.InvariantCultureIgnoreCase))
							{
								Debug.LogError("[Modding]  Mod " + mod.Id + " version " + mod.Version + " is attempting to add a generic auto crafter with an invalid key. You need to pick a unique author id. 'Example' is banned to prevent mods being released with conflicting ids as a result of copy-paste from the guide.");
								continue;
							}
							// A new machine cannot silently replace an existing one; replacing
							// requires the IsOverride path above.
							if (mMachinesByKey.ContainsKey(lsKey))
							{
								Debug.LogWarning("[Modding] Mod '" + mod.Id + "' version " + mod.Version
									+ " is attempting to add machine '" + lsKey
									+ "' however a machine with this key already exists, machine has been ignored. If this mod was intending to override the existing machine then the IsOverride tag is required.");
								continue;
							}
							GenericAutoCrafterDataEntry lNewEntry = lEntry.ToStandardFormat();
							mMachines.Add(lNewEntry);
							mMachinesByKey.Add(lsKey, lNewEntry);
							Debug.Log("Loaded definition for GAC instance: " + lNewEntry.FriendlyName);
						}
					}
					catch (Exception e)
					{
						if (e.InnerException != null)
						{
							Debug.LogError("An error occurred loading generic auto crafting machine mod file '" + llPath + "'. [" + e.Message + "][" + e.InnerException.Message + "]");
						}
						else
						{
							Debug.LogError("An error occurred loading generic auto crafting machine mod file '" + llPath + "'. [" + e.Message + "][NO_INNER_EXCEPTION]");
						}
					}
				}
			}
		}

		//Link entries now they are confirmed
		foreach (GenericAutoCrafterDataEntry entry in mMachines)
		{
			TerrainDataValueEntry lTerrainValue;
			// entry.Value is a terrain key string, not a number; it is resolved here to the
			// numeric CubeValue used by placed machines.
			if(!TerrainData.mEntryValuesByKey.TryGetValue(entry.Value, out lTerrainValue))
			{
				Debug.LogError("Unable to find terrain value entry for generic auto crafter with key '" + entry.Value + "'. Please ensure you are using the key, not the number.");
			}
			else
			{
				entry.CubeValue = lTerrainValue.Value;
				// If two definitions resolve to the same cube value, the first in mMachines wins
				// the lookup.
				if (!mMachinesByValue.ContainsKey(entry.CubeValue))
				{
					mMachinesByValue.Add(entry.CubeValue, entry);
				}
				if(entry.Recipe != null)
				{
					List<CraftData> baseRecipe = new List<CraftData>();
					baseRecipe.Add(entry.Recipe);
					// The recipe is wrapped in a one-element list only because LinkEntries takes a
					// list.
					CraftData.LinkEntries(baseRecipe, "GenericAutoCrafter");
				}
			}
		}

		Debug.Log ("Loaded " + mMachines.Count + " Generic Auto Crafter machine definitions");
	}

	static GenericAutoCrafterDataEntry ReadEntry( string path )
	{
		object lMachine = XMLParser.ReadXML(path, typeof(GenericAutoCrafterDataEntry));
		
		GenericAutoCrafterDataEntry lNewMachine = (GenericAutoCrafterDataEntry) lMachine;
		
		
		return lNewMachine;
	}

	static OverrideGenericAutoCrafterDataEntry ReadOverrideEntry(string path)
	{
		object lOverride = XMLParser.ReadXML(path, typeof(OverrideGenericAutoCrafterDataEntry));

		OverrideGenericAutoCrafterDataEntry lNewOverride = (OverrideGenericAutoCrafterDataEntry)lOverride;


		return lNewOverride;
	}

	/// <summary>
	/// Returns a one-element list with the machine's recipe, or null when no definition maps to
	/// this cube value.
	/// </summary>
	public static List<CraftData> GetRecipeList(ushort cubeValue)
	{
		GenericAutoCrafterDataEntry machineData;
		if (mMachinesByValue.TryGetValue(cubeValue, out machineData))
		{
			List<CraftData> machineRecipes = new List<CraftData>();
			machineRecipes.Add(machineData.Recipe);
			return machineRecipes;
		}
		return null;
	}

	/// <summary>
	/// Copies the definition's tuning into instance fields; an unknown mValue uses the first loaded
	/// definition instead of failing.
	/// </summary>
	void ConfigureFromValue()
	{
		mMachinesByValue.TryGetValue( mValue, out mMachine );

		if( mMachine == null )
		{
			mMachine = mMachines[ 0 ];
		}

		mFriendlyName = mMachine.FriendlyName;
		mnNeededOptionalItems = 0;
		mrCraftingTimer = mMachine.CraftTime;
		mRecipe = mMachine.Recipe;
		mrPowerPerSecond = mMachine.PowerUsePerSecond;
		mrMaxTransferRate = mMachine.PowerTransferPerSecond;
		mrMaxPower = mMachine.MaxPowerStorage;

		// For optional recipes the first cost's Amount is read as the overall total, e.g. Amount 4
		// means four items from any of the listed costs.
		if( mMachine.OptionalIngredients )
		{
			mnNeededOptionalItems = (int) mRecipe.Costs[ 0 ].Amount;
		}

		mLoadingAnimation = mMachine.LoadingAnimation;
		mWorkingAnimation = mMachine.WorkingAnimation;
		mUnloadingAnimation = mMachine.UnloadingAnimation;

		// Starts the displayed draw at full rate; LowFrequencyUpdate smooths it afterwards.
		mrPPS = mrPowerPerSecond;
	}

	public override void SpawnGameObject() {
		// The object type must be set before the base spawns the visual, so each definition gets
		// its own model.
		mObjectType = mMachine.SpawnObject;

		base.SpawnGameObject ();
	}


	public override void DropGameObject() {
		base.DropGameObject ();
		// Clearing the flag makes the next UnityUpdate re-run the child search on the newly
		// spawned object.
		mbLinkedToGO = false;
	}

	/// <summary>
	/// First call after a game object appears binds named child objects; later calls map state and
	/// player distance onto visuals.
	/// </summary>
	public override void UnityUpdate() {
		if (mbLinkedToGO == false) 
		{
			// Waits silently until the wrapper has a spawned object; linking is retried on the
			// next frame.
			if ((mWrapper == null) || (!mWrapper.mbHasGameObject))
				return;

			if(mWrapper.mGameObjectList == null)
			{
				Debug.LogError("GAC missing game object #0?" );
			}

			if(mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("GAC missing game object #0 (GO)?" );
			}

			mAnimation = mWrapper.mGameObjectList[ 0 ].GetComponent<Animation>();
			if( mAnimation == null )
			{
				// The Animation component may live on a child rather than on the root.
				mAnimation = mWrapper.mGameObjectList[ 0 ].GetComponentInChildren<Animation>();
			}

			Transform lDetailObject16m = mWrapper.mGameObjectList[ 0 ].transform.Search("_DetailObject16m");
			if ( lDetailObject16m != null )
			{
				DetailObject16m = lDetailObject16m.gameObject;
			}
			Transform lDetailObject32m = mWrapper.mGameObjectList[ 0 ].transform.Search("_DetailObject32m");
			if ( lDetailObject32m != null )
			{
				DetailObject32m = lDetailObject32m.gameObject;
			}
			Transform lDetailObject8m = mWrapper.mGameObjectList[ 0 ].transform.Search("_DetailObject8m");
			if ( lDetailObject8m != null )
			{
				DetailObject8m = lDetailObject8m.gameObject;
			}
			Transform lDetailObjectFPSm = mWrapper.mGameObjectList[ 0 ].transform.Search("_DetailObjectFPSm");
			if ( lDetailObjectFPSm != null )
			{
				DetailObjectFPSm = lDetailObjectFPSm.gameObject;
			}

			Transform lWorkObject = mWrapper.mGameObjectList[ 0 ].transform.Search("_WorkObject");
			if (lWorkObject != null) 
			{
				mWorkObject = lWorkObject.gameObject;
			}

			Transform lGrowthObject = mWrapper.mGameObjectList[ 0 ].transform.Search("_GrowthObject");
			if (lGrowthObject) 
			{
				GrowthObject = lGrowthObject.gameObject;
				// The growth object starts hidden at zero scale and is grown while crafting.
				GrowthObject.SetActive(false);
				GrowthScale = 0.0f;
			}
			GenObject = mWrapper.mGameObjectList[0].gameObject;

			// A sentinel state that meState never holds, so the first linked update always counts
			// as a transition and plays the right animation.
			mPreviousStateUnity = eState.eStartAnimation;

			if( mWrapper.mGameObjectList[ 0 ].gameObject.transform.Search( "WorkParticles" ) != null )
			{
				mWorkParticles = mWrapper.mGameObjectList[ 0 ].gameObject.transform.Search( "WorkParticles" ).GetComponent<ParticleSystem>();
				// The authored rate is remembered as the full-work rate, then emission starts at
				// zero and eases up only while crafting.
				mrWorkParticleRate = mWorkParticles.emissionRate;
				mWorkParticles.emissionRate = 0.0f;
			}

			if( mWrapper.mGameObjectList[ 0 ].gameObject.transform.Search( "CompletionParticles" ) != null )
			{
				mCompletionParticles = mWrapper.mGameObjectList[ 0 ].gameObject.transform.Search( "CompletionParticles" ).GetComponent<ParticleSystem>();
				mCompletionParticles.emissionRate = 0.0f;
			}

			// Must run after mAnimation is found, since it checks clip names against it.
			CheckAnimations();
			mbLinkedToGO = true;
		} 
		else 
		{
			if( mPreviousStateUnity != meState )
			{
				// Recorded before acting so each animation change and completion burst happens
				// once per state change.
				mPreviousStateUnity = meState;

				if( mAnimation != null )
				{
					// Each state plays its clip if the model has it; CheckAnimations nulls missing
					// names, so those states stop the animation instead.
					if( meState == eState.eCrafting )
					{
						if( mWorkingAnimation != null )
						{
							mAnimation.CrossFade( mWorkingAnimation );
						}
						else
						{
							mAnimation.Stop();
						}
					}
					else if( meState == eState.eLookingToDropOffItem )
					{
						if( mUnloadingAnimation != null )
						{
							mAnimation.CrossFade( mUnloadingAnimation );
						}
						else
						{
							mAnimation.Stop();
						}
					}
					else if( meState == eState.eLookingForResources )
					{
						if( mLoadingAnimation != null )
						{
							mAnimation.CrossFade( mLoadingAnimation );
						}
						else
						{
							mAnimation.Stop();
						} 
					}
					else
					{
						mAnimation.Stop();
					}

				}

				if( meState == eState.eLookingToDropOffItem )
				{
					if( mCompletionParticles != null )
					{
						// A one-off burst of 50 particles when an item finishes.
						mCompletionParticles.Emit( 50 );
					}
				}
			}

			if( mWorkParticles != null )
			{
				float lrTargetRate = 0.0f;
				if( meState == eState.eCrafting )
				{
					lrTargetRate = mrWorkParticleRate;
				}

				//Work out how much it should fade in the distance
				float lrScale = (64.0f-mDistanceToPlayer)/64.0f;
				lrTargetRate *= lrScale;

				//If we don't have enough power to fully keep the particles going, kill them 
				if( mrCurrentPower*1.1f < mrPowerPerSecond*LowFrequencyThread.mrPreviousUpdateTimeStep )
				{
					lrTargetRate = 0.0f;
				}
				if( mDotWithPlayerForwards < -4.0f )
				{
					lrTargetRate = 0.0f;
				}
				if( mDistanceToPlayer > 32.0f )
				{
					lrTargetRate = 0.0f;
				}

				// Eases toward the target by a deltaTime fraction each frame, so rates ramp rather
				// than jump.
				mWorkParticles.emissionRate += (lrTargetRate - mWorkParticles.emissionRate)*Time.deltaTime;
			}

			if( (mDotWithPlayerForwards < 0.0f) && (mDistanceToPlayer > 4.0f))
			{
				mbIsBehindPlayer = true;
			}
			else
			{
				mbIsBehindPlayer = false;
			}

			//If we're a way behind, don't show detail details. If we were enabled, turn them off
			bool lbHideObject = false;
			if( mSegment.mbOutOfView ) { lbHideObject = true; }
			if( mDistanceToPlayer > 96.0f ) { lbHideObject = true; }
			if( mDistanceToPlayer > CamDetail.SegmentDrawDistance ) { lbHideObject = true; }
			if( Mathf.Abs( mVectorToPlayer.y ) > 48 ) { lbHideObject = true; }
			if( (mDotWithPlayerForwards < 0.0f) && (mDistanceToPlayer > 4.0f))
			{
				lbHideObject = true;
			}

			//Okay, apply this state
			if( lbHideObject != mbHideObject )
			{
				mbHideObject = lbHideObject;

				if( mbHideObject )
				{
					GenObject.SetActive( false );
				}
				else
				{
					GenObject.SetActive( true );
				}
			}

			if( GrowthObject != null )
			{
				float lrTargetGrowScale = 0.0f;
				if( (meState == eState.eCrafting) && (mRecipe != null) )
				{
					// Growth tracks crafting progress, e.g. CraftTime 10 with 4 seconds left gives
					// 0.6.
					lrTargetGrowScale = 1.0f-(mrCraftingTimer/mMachine.CraftTime);
				}
				if( meState == eState.eLookingToDropOffItem )
				{
					lrTargetGrowScale = 1.0f;
				}

				GrowthScale += ( lrTargetGrowScale - GrowthScale )*Time.deltaTime;

				if( mbHideObject )
				{
					GrowthObject.SetActive( false );
				}
				else
				{
					GrowthObject.SetActive( true );
					if( mDistanceToPlayer < 16.0f )
					{
						// The scale is applied only within 16 units; further away the object keeps
						// its last scale.
						GrowthObject.transform.localScale = new Vector3( lrTargetGrowScale, lrTargetGrowScale, lrTargetGrowScale );
					}
				}
			}

			// Each detail tier shows only inside its own range, in front of the player and while
			// the model is visible.
			if( DetailObject8m != null )
			{
				if( (mDistanceToPlayer < 8.0f) && (!mbIsBehindPlayer) && (! mbHideObject) ) 
				{
					DetailObject8m.SetActive( true );
				}
				else
				{
					DetailObject8m.SetActive( false );
				}
			}
			if( DetailObject16m != null)
			{
				if( (mDistanceToPlayer < 16.0f) && (!mbIsBehindPlayer) && (! mbHideObject) ) 
				{
					DetailObject16m.SetActive( true );
				}
				else
				{
					DetailObject16m.SetActive( false );
				}
			}
			if( DetailObject32m != null)
			{
				if( (mDistanceToPlayer < 32.0f) && (!mbIsBehindPlayer) && (! mbHideObject) ) 
				{
					DetailObject32m.SetActive( true );
				}
				else
				{
					DetailObject32m.SetActive( false );
				}
			}
			if( DetailObjectFPSm != null)
			{
				if( (mDistanceToPlayer < CamDetail.FPS) && (!mbIsBehindPlayer) && (! mbHideObject) )
				{
					DetailObjectFPSm.SetActive( true );
				}
				else
				{
					DetailObjectFPSm.SetActive( false );
				}
			}

			// The work object is shown while crafting or dropping off, and hidden while gathering.
			if( mWorkObject != null )
			{
				if( meState == eState.eLookingForResources )
				{
					mWorkObject.SetActive( false );
				}
				else
				{
					mWorkObject.SetActive( true );
				}
			}
		}
	}

	/// <summary>
	/// Removes any configured clip name the Animation does not contain, so UnityUpdate never
	/// cross-fades to a missing clip.
	/// </summary>
	void CheckAnimations()
	{
		if( mAnimation == null )
		{
			return;
		}

		string lsLoadingAnimation = mLoadingAnimation;
		string lsWorkingAnimation = mWorkingAnimation;
		string lsUnloadingAnimation = mUnloadingAnimation;

		mLoadingAnimation = null;
		mWorkingAnimation = null;
		mUnloadingAnimation = null;

		if( lsLoadingAnimation != null && mAnimation[ lsLoadingAnimation ] != null )
		{
			mLoadingAnimation = lsLoadingAnimation;
		}

		if( lsWorkingAnimation != null && mAnimation[ lsWorkingAnimation ] != null )
		{
			mWorkingAnimation = lsWorkingAnimation;
		}

		if( lsUnloadingAnimation != null && mAnimation[ lsUnloadingAnimation ] != null )
		{
			mUnloadingAnimation = lsUnloadingAnimation;
		}
	}

	/// <summary>
	/// Network updates are requested only on a real change; the save is marked dirty on every call.
	/// </summary>
	void SetNewState( eState leNewState )
	{
		if( meState != leNewState )
		{
			RequestImmediateNetworkUpdate();
		}
		meState = leNewState;
	
		if( meState == eState.eCrafting )
		{
			// Entering eCrafting always restarts the full craft time.
			mrCraftingTimer = mMachine.CraftTime;
		}
		MarkDirtyDelayed();
	}

	/// <summary>
	/// Creates the finished stack in mCreatedItem, using an item when CraftableItemType is zero or
	/// more and a cube stack otherwise.
	/// </summary>
	void SpawnItem()
	{
		//Create our self
		if( mRecipe.CraftableItemType >= 0 )
		{
			mCreatedItem = ItemManager.SpawnItem( mRecipe.CraftableItemType );
			ItemManager.SetItemCount( mCreatedItem, mRecipe.CraftedAmount );

			// Research is granted only on the server, to the local player.
			if( WorldScript.mbIsServer )
			{
				WorldScript.mLocalPlayer.mResearch.GiveResearch(mRecipe);
			}
		}
		else
		{
			mCreatedItem = ItemManager.SpawnCubeStack( mRecipe.CraftableCubeType, mRecipe.CraftableCubeValue, mRecipe.CraftedAmount );

			if( WorldScript.mbIsServer )
			{
				// Cube results look up their own craft data for research, which may not exist,
				// hence the null check.
				CraftData lData =  CraftData.GetCraftDataForType( mRecipe.CraftableCubeType, mRecipe.CraftableCubeValue );
				if (lData != null)
				{
					WorldScript.mLocalPlayer.mResearch.GiveResearch(lData);
				}
			}
		}
	}

	public override void LowFrequencyUpdate()
	{
		// Refreshes the distance and facing values that UnityUpdate reads.
		UpdatePlayerDistanceInfo();

		if( meState == eState.eLookingForResources )
		{
			if( ( WorldScript.mbIsServer ) && ( mCreatedItem != null ) )
			{
				Debug.LogError("Error, looking for resources to start new Item, but we're already setup to make one!");
			}

			//Resources removed are removed immediately and added to created item
			UpdateLookingForResources();

			//Decay our amount of power needed 
			mrPPS *= 0.9f;
		}

		if( meState == eState.eCrafting )
		{
			//Take this much power away 
			float lrPowerToTakeAway = mrPowerPerSecond*LowFrequencyThread.mrPreviousUpdateTimeStep;
			// Without enough stored power the timer is frozen rather than partly advanced; the
			// draw is not split across steps.
			if( mrCurrentPower > lrPowerToTakeAway )
			{
				mrCurrentPower -= lrPowerToTakeAway;

				//Reduce crafting time
				mrCraftingTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
				if( mrCraftingTimer <= 0 )
				{
					SpawnItem();
					mUIString = "Attempting to drop " + mRecipe.CraftedName + " into hopper!";
					// Returns straight after changing state so the drop-off block does not run in
					// the same update.
					SetNewState(eState.eLookingToDropOffItem);

					PlayerStats.instance.SurvivalItemCrafted++;
					PlayerStats.instance.MarkStatsDirty();
					return;
				}
				else
				{
					//Move towards required power use
					float lrDiff = mrPowerPerSecond-mrPPS;
					// Moves a tenth of the gap per update, e.g. from 0 toward 64: 6.4, then 12.16.
					mrPPS = mrPPS + (lrDiff/10.0f);
				}
			}
			else
			{
				//Start slowing towards zero
				float lrDiff = 0-mrPPS;
				mrPPS = mrPPS + (lrDiff/10.0f);
			}


		}

		if( meState == eState.eLookingToDropOffItem )
		{
			// true asks for hoppers that can accept an item: not RemoveOnly, and with free space.
			UpdateAttachedHoppers( true );

			if( mnNumValidAttachedHoppers > 0 )
			{
				for( int i = 0; i < mnNumValidAttachedHoppers; i++ )
				{
					// Hoppers are tried in face order and the first that accepts the whole item
					// ends the drop-off; otherwise the item is held and retried next update.
					if( maAttachedHoppers[ i ].AddItem( mCreatedItem ) == true )
					{
						mUIString = "Crafted " + mRecipe.CraftedName;
						mCreatedItem = null;
						SetNewState(eState.eLookingForResources);
						return;
					}
				}
			}

			//Decay our amount of power needed 
			mrPPS *= 0.9f;
		}
	}

	/// <summary>
	/// Fills mUIString with what is missing, or removes the ingredients and starts crafting when
	/// they are all available.
	/// </summary>
	void UpdateLookingForResources()
	{
		UpdateAttachedHoppers( false );

		if( mnNumValidAttachedHoppers == 0 )
		{
			// No neighbouring cube matched the hopper check at all, as opposed to hoppers that
			// exist but cannot be used.
			if( mnNumInvalidAttachedHoppers == 0 )
			{
				mUIString = "No Valid attached Hoppers!";
			}
			else
			{
				mUIString = "Looking in attached hopper for:";

				if( mnNeededOptionalItems > 0 )
				{
					for( int i = 0; i < mRecipe.Costs.Count; i++ )
					{
						mUIString = mUIString + "\n-" + CraftData.GetName( mRecipe.Costs[ i ] ) + "" ;
					}

					mUIString += "\nTotal of " + mRecipe.Costs[ 0 ].Amount + " items needed";
				}
				else
				{
					for( int i = 0; i < mRecipe.Costs.Count; i++ )
					{
						mUIString += "\n" + mRecipe.Costs[ i ].Amount + "x " + CraftData.GetName( mRecipe.Costs[ i ] ) + "" ;
					}
				}
			}
		}
		else
		{
			// Always true when called from LowFrequencyUpdate; it guards the removal from running
			// in another state.
			if( meState == eState.eLookingForResources )
			{
				if( mnNeededOptionalItems > 0 )
				{
					int lnTotal =0;
					for( int i = 0; i < mRecipe.Costs.Count; i++ )
					{
						CraftCost lCost = mRecipe.Costs[ i ];
						// A non-zero CubeType marks a cube cost; otherwise the cost is an item.
						if( lCost.CubeType != 0 )
						{
							lnTotal += CountCubes( lCost.CubeType, lCost.CubeValue );
						}
						else
						{
							lnTotal += CountItem( lCost.ItemType );
						}
					}

					if( lnTotal >= mnNeededOptionalItems )
					{
						int lnNeededLeft = mnNeededOptionalItems;
						// Remove the Items in order specified 
						for( int i = 0; i < mnNeededOptionalItems; i++ )
						{
							for( int j = 0; j < mRecipe.Costs.Count; j++ )
							{
								CraftCost lCost = mRecipe.Costs[ j ];
								if( lCost.CubeType != 0 )
								{
									if( CountCubes( lCost.CubeType, lCost.CubeValue ) > 0 )
									{
										CollectCubesFromAttachedHoppers( lCost.CubeType, lCost.CubeValue, 1 );
										lnNeededLeft--;
									}
								}
								else if (CountItem(lCost.ItemType) > 0)
								{
									CollectFromAttachedHoppers( lCost.ItemType, 1 );
									lnNeededLeft--;
								}
								
								if( lnNeededLeft <= 0 ) { break; }
							}

							if( lnNeededLeft <= 0 ) { break; }
						}

						SetNewState( eState.eCrafting );
						return;
					}


					mUIString = "Looking in attached hopper for:";
					for( int i = 0; i < mRecipe.Costs.Count; i++ )
					{
						mUIString = mUIString + "\n-" + CraftData.GetName( mRecipe.Costs[ i ] ) + "" ;
					}

					mUIString += "\nFound " + lnTotal + " of " + mnNeededOptionalItems + " items.";

				}
				else
				{
					// All costs are checked before anything is removed, so a shortfall never
					// leaves ingredients partly consumed.
					bool lbFound = true;
					for( int i = 0; i < mRecipe.Costs.Count; i++ )
					{
						CraftCost lCost = mRecipe.Costs[ i ];
						if( lCost.CubeType != 0 )
						{
							long lnCount = CountCubes( lCost.CubeType, lCost.CubeValue );

							if( lnCount < lCost.Amount  )
							{
								mUIString = "Cannot locate " + lCost.Amount + "x " + CraftData.GetName( lCost );
								lbFound = false;
								break;
							}
						}
						else
						{
							long lnCount = CountItem( lCost.ItemType );
							if( lnCount < lCost.Amount )
							{
								mUIString = "Cannot locate " + lCost.Amount + "x " + CraftData.GetName( lCost );
								lbFound = false;
								break;
							}
						}
					}

					// mUIString already names the first missing cost.
					if( lbFound == false ) { return; }

					// Remove the Items 
					for( int i = 0; i < mRecipe.Costs.Count; i++ )
					{
						CraftCost lCost = mRecipe.Costs[ i ];
						if( lCost.CubeType != 0 )
						{
							int lnCount = CountCubes( lCost.CubeType, lCost.CubeValue );
							if( lnCount >= lCost.Amount )
							{
								CollectCubesFromAttachedHoppers( lCost.CubeType, lCost.CubeValue, (int)lCost.Amount );
							} 
						}
						else
						{
							int lnCount = CountItem( lCost.ItemType );
							if( lnCount >=  lCost.Amount )
							{
								CollectFromAttachedHoppers( lCost.ItemType, (int)lCost.Amount );
							}
						}
					}

					SetNewState( eState.eCrafting );
				}
			}
		}
	}

	/// <summary>
	/// Removes lnCount cubes spread across valid hoppers in order, taking what each can give, and
	/// skipping locked and add-only hoppers.
	/// </summary>
	void CollectCubesFromAttachedHoppers( ushort lnCubeID, ushort lValue, int lnCount )
	{
		for( int i = 0; i < mnNumValidAttachedHoppers; i++ )
		{
			if( maAttachedHoppers[ i ].mPermissions == StorageHopper.ePermissions.Locked ) { continue; }
			if( maAttachedHoppers[ i ].mPermissions == StorageHopper.ePermissions.AddOnly ) { continue; }

			int lnFoundCount = maAttachedHoppers[ i ].CountHowManyOfType( lnCubeID, lValue );

			if( lnFoundCount == 0 ) { continue; }

			int  lnRequiredLeft = lnFoundCount;
			if( lnRequiredLeft > lnCount )
			{
				lnRequiredLeft = lnCount;
			}

			maAttachedHoppers[ i ].RemoveInventoryCube( lnCubeID, lValue, lnRequiredLeft );
			lnCount -= lnRequiredLeft;
			if( lnCount == 0 ) { return; }

			if( lnCount< 0 )
			{
				Debug.LogError("Error, GAC removed too many " + TerrainData.GetNameForValue( lnCubeID, lValue ) + "!");
			}
		}
	}

	/// <summary>
	/// Like the cube version, but removes items one at a time from each hopper.
	/// </summary>
	void CollectFromAttachedHoppers( int lnItemID, int lnMinCount )
	{
		for( int i = 0; i < mnNumValidAttachedHoppers; i++ )
		{
			if( maAttachedHoppers[ i ].mPermissions == StorageHopper.ePermissions.Locked ) { continue; }
			if( maAttachedHoppers[ i ].mPermissions == StorageHopper.ePermissions.AddOnly ) { continue; }

			int lnFoundCount = maAttachedHoppers[ i ].CountHowManyOfItem( lnItemID );
			
			if( lnFoundCount == 0 ) { continue; }

			int lnRequiredLeft = lnFoundCount;

			if( lnRequiredLeft > lnMinCount )
			{
				lnRequiredLeft = lnMinCount;
			}

			for( int c = 0; c < lnRequiredLeft; c++)
			{
				maAttachedHoppers[i].RemoveInventoryItem( lnItemID, 1 );
			}

			lnMinCount -= lnRequiredLeft;
			if( lnMinCount == 0 ) { return; }

			if( lnMinCount< 0 )
			{
				Debug.LogError("Error, GAC removed too many " + ItemEntry.GetNameFromID( lnItemID ) + "!");
			}
		}
	}

	/// <summary>
	/// Counts only in hoppers gathering is allowed to take from, matching what the Collect methods
	/// can remove.
	/// </summary>
	int CountItem( int lnItemID )
	{
		int lnCount = 0;
		for( int i = 0; i < mnNumValidAttachedHoppers; i++ )
		{
			if( maAttachedHoppers[ i ].mPermissions == StorageHopper.ePermissions.Locked ) { continue; }
			if( maAttachedHoppers[ i ].mPermissions == StorageHopper.ePermissions.AddOnly ) { continue; }

			lnCount += maAttachedHoppers[ i ].CountHowManyOfItem( lnItemID );
		}

		return lnCount;
	}

	int CountCubes( ushort lCube, ushort lValue )
	{
		int lnCount = 0;
		for( int i = 0; i < mnNumValidAttachedHoppers; i++ )
		{
			if( maAttachedHoppers[ i ].mPermissions == StorageHopper.ePermissions.Locked ) { continue; }
			if( maAttachedHoppers[ i ].mPermissions == StorageHopper.ePermissions.AddOnly ) { continue; }

			lnCount += maAttachedHoppers[ i ].CountHowManyOfType( lCube, lValue );
		}
		
		return lnCount;
	}

	// -------------------------------------------------------------
	// Attached Hopper Info
	// -------------------------------------------------------------
	StorageHopper[] maAttachedHoppers;
	/// <summary>
	/// Only slots below this count are current; older entries beyond it are ignored.
	/// </summary>
	public int mnNumValidAttachedHoppers = 0;
	/// <summary>
	/// Neighbours that passed the cube check but failed the entity, permission or space checks.
	/// </summary>
	public int mnNumInvalidAttachedHoppers = 0;

	/// <summary>
	/// Rebuilds the hopper list from the six face neighbours in order −X, +X, −Y, +Y, −Z, +Z;
	/// lbInput true means the machine wants to give items, false that it wants to take them.
	/// </summary>
	void UpdateAttachedHoppers( bool lbInput )
	{
		int lnCurrent = 0;

		mnNumInvalidAttachedHoppers = 0;
		mnNumValidAttachedHoppers = 0;

		for( int i = 0; i < 6; i++ )
		{
			long lnX = mnX;
			long lnY = mnY;
			long lnZ = mnZ;

			if( i == 0 ) { lnX--; }
			if( i == 1 ) { lnX++; }
			if( i == 2 ) { lnY--; }
			if( i == 3 ) { lnY++; }
			if( i == 4 ) { lnZ--; }
			if( i == 5 ) { lnZ++; }

			Segment lSeg = AttemptGetSegment( lnX, lnY, lnZ );
			// Neighbours in unloaded segments are skipped rather than counted.
			if( lSeg == null ) { continue; }

			ushort lCheck = lSeg.GetCube( lnX, lnY, lnZ );
			if( lCheck == 505 )
			{
				// Counted as invalid first and moved back out below only once all checks pass.
				mnNumInvalidAttachedHoppers++;
				StorageHopper lsEntity = lSeg.FetchEntity( eSegmentEntity.StorageHopper, lnX, lnY, lnZ) as StorageHopper;
				if( lsEntity == null ) { continue; }
				if( lsEntity.mPermissions == StorageHopper.ePermissions.Locked ) { continue; }
				if( (lbInput == false) && (lsEntity.mPermissions == StorageHopper.ePermissions.AddOnly) ) { continue; }
				if( (lbInput == true) && (lsEntity.mPermissions == StorageHopper.ePermissions.RemoveOnly) ) { continue; }

				// Giving needs free space; taking needs something stored.
				if( (lbInput == true) && (lsEntity.mnStorageFree <= 0) ) { continue; }
				if( (lbInput == false) && (lsEntity.mnStorageUsed == 0) ) { continue; }

				maAttachedHoppers[ lnCurrent ] = lsEntity;
				mnNumInvalidAttachedHoppers--;
				lnCurrent++;
			}
		}

		mnNumValidAttachedHoppers = lnCurrent;
	}

	// -------------------------------------------------------------
	// Serialisation
	// -------------------------------------------------------------
	public override int GetVersion()
	{
		return 2;
	}

	public override bool ShouldSave()
	{
		return true;
	}

	/// <summary>
	/// Version 0 data is skipped entirely, leaving the constructor's defaults.
	/// </summary>
	public override void Read(BinaryReader reader, int entityVersion)
	{
		if (entityVersion == 0)
		{
			Debug.LogWarning("Old "+mFriendlyName+"  loading - skipping deserialisation!");
			return;
		}

		if( mRecipe == null ) { Debug.LogError("Error, GAC loading, but don't know what sort of item we should be making!"); }

		// Fields are read in the same order Write emits them: state, power, timer, then five
		// unused floats.
		meState = (eState) reader.ReadInt32();
		mrCurrentPower = reader.ReadSingle();
		mrCraftingTimer = reader.ReadSingle();

		//Unused
		float lReadDummy = 0.0f;
		// Five floats are consumed only to keep the stream position aligned with what Write emits.
		lReadDummy = reader.ReadSingle();
		lReadDummy = reader.ReadSingle();
		lReadDummy = reader.ReadSingle();
		lReadDummy = reader.ReadSingle();
		lReadDummy = reader.ReadSingle();

		// The crafted item itself is not saved, so a machine loaded mid drop-off rebuilds it from
		// the recipe.
		if (meState == eState.eLookingToDropOffItem)
		{
			SpawnItem();
		}
	}

	public override void Write(BinaryWriter writer)
	{
		float lWriteDummy = 0.0f;

		writer.Write((int)meState);
		writer.Write(mrCurrentPower);
		writer.Write(mrCraftingTimer);

		// Five padding floats keep the layout Read expects for version 1 and later.
		writer.Write(lWriteDummy);
		writer.Write(lWriteDummy);
		writer.Write(lWriteDummy);
		writer.Write(lWriteDummy);
		writer.Write(lWriteDummy);
	}


	public float GetRemainingPowerCapacity()
	{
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
	/// All or nothing: with max 128 and 100 stored, delivering 30 is refused and nothing is added.
	/// </summary>
	public bool DeliverPower(float amount)
	{
		float remainingPowerCapacity = GetRemainingPowerCapacity();
		if (amount > remainingPowerCapacity)
		{
			return false;
		}
		mrCurrentPower += amount;
		MarkDirtyDelayed();
		return true;
	}

	/// <summary>
	/// Accepts power from any source.
	/// </summary>
	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		return true;
	}

}
