/*
 * Turns the local player's input into block edits. Each frame, DoBuilding reads the pick, rotate,
 * build and dig buttons, decides whether to sample, rotate, build, delete or use an item, and
 * hands the result to BuildOrDelete, the survival dig script or the frustrum. Placement either
 * writes straight into a segment's cube arrays and queues a matching build order for remeshing and
 * the network, or defers to the frustrum when the segment can't take a direct write. The selection
 * lives on the shared Player (mBuildType, mBuildValue, mBuildItem) and on the block picker, which
 * several methods read and some overwrite. Items applied to machines are queued and drained one
 * per UnityUpdate, with clients forwarding each application as a network command that
 * HandleNetworkCommand applies.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class PlayerBuilder
{
	/// <summary>
	/// UnityUpdate sends the interface name and command string with each client-side item
	/// application, and HandleNetworkCommand matches the command string when it arrives.
	/// </summary>
	public const string InterfaceName = "PlayerBuilder";
	public const string InterfaceApplyBuildItem = "ApplyBuildItem";

	public const float DIG_ITEM_SPEED = 2.0f;

	/// <summary>
	/// Source of the block picker, frustrum, stats and consumer used by nearly every method here.
	/// </summary>
	LocalPlayerScript mLocalPlayer;
	/// <summary>
	/// The constructor doesn't set this, yet DoBuilding, SetBuildBlock and the build helpers
	/// dereference it, so it must be assigned before any of them run.
	/// </summary>
	public Player mPlayer;
	/// <summary>
	/// QueueItemApplication fills this queue and UnityUpdate drains it, one head entry at a time.
	/// </summary>
	public ConcurrentQueue<ItemApplicationQueueEntry> mItemApplicationQueue = new ConcurrentQueue<ItemApplicationQueueEntry>();

	/// <summary>
	/// mbBuilding stays true from the frame a build fires until Fire1 is released, so one press
	/// places one block. mbDigging latches Fire2 the same way, but the debounce timer or the
	/// survival/Fast Build rule clears it again.
	/// </summary>
	bool mbDigging;
	bool mbBuilding;
	
	private bool blockselectdown = false;
	private bool blockselectup = false;

	public SurvivalDigScript mSurvivalDigScript;

	/// <summary>
	/// Seconds Fire2 has been held since the last single-mode dig fired. Reaching 0.25 re-arms
	/// digging.
	/// </summary>
	float mrDiggingDebounce;

	/// <summary>
	/// Both latches start cleared, so the first press of Fire1 or Fire2 acts at once.
	/// </summary>
	public PlayerBuilder( LocalPlayerScript localPlayerScript )
	{
		mLocalPlayer = localPlayerScript;
		mbDigging = false;
		mbBuilding = false;
	}
	
	/// <summary>
	/// Called once per frame, and the order matters. First the HUD label is refreshed, then Pick is
	/// handled, then rotation, which returns early and so suppresses building and digging on that
	/// frame. Next the build and dig buttons become lbBuild and lbDelete, these are filtered by
	/// item use, empty detail slots and permissions, and finally they are dispatched.
	/// </summary>
	public void DoBuilding()
	{
		// A build type of 0 means an item is selected, so the label is left as it is.
		if (mPlayer.mBuildType != 0)
		{
			if (CubeHelper.IsCustom(mPlayer.mBuildType))
			{
				// The design is looked up straight from the cube here, and only the label is
				// written, on every frame.
				CustomObjectDesign design = CustomObjectManager.instance.GetDesignFromCube( mPlayer.mBuildType );
				if (design != null)
				{
					if (!design.mbInited)
					{
						HUDManager.mBuildString = "Detail block loading";
					}
					else
					{
						HUDManager.mBuildString = design.mName;
					}
				}
				else
				{
					HUDManager.mBuildString = "Empty Detail slot";
				}
			}
			else
			{
				HUDManager.mBuildString = TerrainData.GetNameForValue( mPlayer.mBuildType, mPlayer.mBuildValue );
			}
		}

		// The override runs first, so multiblock parts are compared and sampled as their placement
		// block. Only a real change triggers sampling, the HUD update, the sound and the survival
		// effect, so holding Pick over the same block repeats nothing.
		if (Input.GetButton("Pick") && mLocalPlayer.mPlayerBlockPicker.selectBlockType != 0)
		{
			OverrideBlockTypeAndValueForMultiblocks();

			if (mPlayer.mBuildType != mLocalPlayer.mPlayerBlockPicker.selectBlockType || mPlayer.mBuildValue != mLocalPlayer.mPlayerBlockPicker.selectBlockValue)
			{
				BlockTypeSelectSampled();
				UpdateBuildHUD();
				
				Debug.Log( "Changing to block type:" + TerrainData.GetNameForValue( mPlayer.mBuildType, mPlayer.mBuildValue ) );
				AudioHUDManager.instance.Pick();
				
				if (WorldScript.meGameMode == eGameMode.eSurvival)
					SurvivalPlayerScript.instance.DoEffectAtPlayerSelection( 0 );
			}
		}
		
		// Rotation acts on the targeted block rather than the face, and only on the frame a rotate
		// button goes down. It does nothing when no block segment is targeted.
		if( Input.GetButtonDown( "Rotate CW" ) || Input.GetButtonDown( "Rotate CCW" ) )
		{
			if (mLocalPlayer.mPlayerBlockPicker.selectBlockSegment == null)
			{
				return;
			}

			// local is true only for Rotate CW without Left Shift, so Shift+CW turns the same way
			// as CCW. The value goes to RotateFlags and also sets the sign of the particle spin
			// below.
			bool local = false;
			local = Input.GetButtonDown( "Rotate CW" );
			
			if( local && Input.GetKey( KeyCode.LeftShift ) )
			{
				//NOTE: flipped option
				local = false;
			}
			
			ushort leType = mLocalPlayer.mPlayerBlockPicker.selectBlockType;
			
			// Custom blocks always pass this check; ordinary blocks need an object to carry an
			// orientation.
			if( !CubeHelper.IsCustom( leType ) )
			{
				// And it doesn's have an object on it then exit.  It cannot be orientated.
				if( !CubeHelper.HasObject( leType ) )
				{
					return;
				}
			}

			// Each of these types returns before the picker's flags are read, whatever its object
			// status, so it is never rotated.
			if (leType == eCubeTypes.Quarry)
			{
				//Wind generator
				return;
			}
			
			if (leType == eCubeTypes.CentralPowerHub)
			{
				//Solar panel
				return;
			}

			if (leType == 0)
			{
				//air
				return;
			}
			
			if (leType == eCubeTypes.Air)
			{
				//Warning! Allowing air to be roated can catastrophically corrupt the world
				//if you attempt to rotate chunks of air together
				return;
			}

			if (leType == eCubeTypes.T4_Conduit)
			{
				return;
			}

			if (leType == eCubeTypes.OreExtractor)
			{
				//Mass driver base
				return;
			}

			// If the low six bits of the stored flags are all zero, bit 0 is set so RotateFlags
			// has an orientation to start from. For example, flags 64 give 64 & 63 = 0 and become
			// 65, while flags 3 pass through unchanged.
			byte leOrientation = mLocalPlayer.mPlayerBlockPicker.selectBlockData.meFlags;
			if( ( leOrientation & 63 ) == 0 )
			{
				// Default the orientaiton.
				leOrientation |= (byte)1;
			}

			leOrientation = CubeHelper.RotateFlags( leOrientation, local );
		
			// The rotated flags are written through the frustrum at the picked block's world
			// coordinates, keeping its type and value.
			BuildRotate( mLocalPlayer.mPlayerBlockPicker.selectBlockSegment,
				mLocalPlayer.mPlayerBlockPicker.selectBlockX,
				mLocalPlayer.mPlayerBlockPicker.selectBlockY,
				mLocalPlayer.mPlayerBlockPicker.selectBlockZ,
				leType,
				mLocalPlayer.mPlayerBlockPicker.selectBlockValue,
				leOrientation);
			


		// Particles sit at the block centre (+0.5 on each axis), and their up axis follows the
		// picker's stored flags. The spin is +16 for local rotation and -16 otherwise.
		if (SurvivalParticleManager.instance != null)
			{
				byte flags = (byte)mLocalPlayer.mPlayerBlockPicker.selectFaceDir;
				flags = mLocalPlayer.mPlayerBlockPicker.selectBlockData.meFlags;
				Vector3 rot = SegmentCustomRenderer.GetRotationQuaternion(flags) * Vector3.up;
				rot.Normalize();
				SurvivalParticleManager.instance.RotateParticles.transform.position = mLocalPlayer.mPlayerBlockPicker.selectBlockPos + new Vector3(0.5f, 0.5f, 0.5f);
				SurvivalParticleManager.instance.RotateParticles.transform.up = rot;
				float yRot = -16;
				if (local)
					yRot = 16;
				SurvivalParticleManager.instance.RotateParticles.GetComponent<RotateConstantlyScript>().YRot = yRot;
				SurvivalParticleManager.instance.RotateParticles.Emit(50);
			}
		
			// Returning here means a rotate frame never also builds or digs.
			AudioHUDManager.instance.BlockPickup();
			return;
		}
		
		bool lbBuild = false;
		bool lbDelete = false;
		
		// BUILD
		if( Input.GetButton( "Fire1" ) || Input.GetAxis( "Fire1" ) > 0.5f )
		{
			// While Fast Build is held, lbBuild stays false here, so this method places no block.
			if( Input.GetButton( "Fast Build" ) )
			{
				// Fast build.
				// Don't handle single presses.
			}
			else
			{
				if( !mbBuilding )
				{
					if ( mLocalPlayer.mPlayerBlockPicker.selectFaceSegment != null )
					{
						mbBuilding = true;
						lbBuild = true;
					}
				}
			}
		}
		else
		{
			// Releasing Fire1 re-arms the single-press latch.
			mbBuilding = false;
		}


		// DIG
		if( Input.GetButton( "Fire2" ) || Input.GetAxis("Fire2") > 0.5 )
		{
			if (mLocalPlayer.mPlayerBlockPicker != null)
			{
				// In survival, or with Fast Build held, the latch is cleared every frame, so
				// lbDelete fires on every frame a block is targeted. In survival that goes to the
				// dig script.
				if( Input.GetButton( "Fast Build" ) || WorldScript.meGameMode == eGameMode.eSurvival )
				{
					// Fast build.
					// Don't handle single presses.
					mbDigging = false;
				}
				
				if( !mbDigging )
				{
					if ( mLocalPlayer.mPlayerBlockPicker.selectBlockSegment != null )
					{	
						mbDigging = true;
						lbDelete = true;
						mrDiggingDebounce = 0.0f;
					}
				}
				
				
				// In single mode the first frame digs, then deltaTime accumulates. Once the total
				// reaches 0.25 s the latch clears and the next frame digs again, so holding Fire2
				// at 60 fps deletes about one block every 15 frames.
				if( mbDigging )
				{
					mrDiggingDebounce += Time.deltaTime;
					if( mrDiggingDebounce >= 0.25f )
					{
						mbDigging = false;
						mrDiggingDebounce = 0;
					}
				}
				else
				{
					mrDiggingDebounce = 0;
				}
				
							
				// This permission check runs after the latch logic. A forbidden block therefore
				// still arms the latch and the timer, but is never deleted.
				ushort leType = mLocalPlayer.mPlayerBlockPicker.selectBlockType;
				if( !BuildPermissionScript.instance.CanIDelete( leType ) )
				{
					lbDelete = false;
				}
			}
		}
		else
		{
			mbDigging = false;
		}
		
		
		// Use item.
		if (mPlayer.mBuildType == 0)
		{
			// Use a built item
			if( lbBuild )
			{
				// Build type 0 means the selection is an item. A fresh Fire1 press performs its
				// action when mBuildItem isn't -1, and lbBuild is then cleared so no block is
				// placed.
				if ( mPlayer.mBuildItem != -1 )
				{
					mLocalPlayer.mConsumer.PerformItemAction(mPlayer.mBuildItem);
				}
			}
			lbBuild = false;
		}
		
		// Test for empty detail slots
		if (lbBuild && CubeHelper.IsCustom(mPlayer.mBuildType))
		{
			// A custom type whose design slot is empty can't be placed, so the build is dropped
			// without a message here.
			CustomObjectDesign design = CustomObjectManager.instance.GetDesignFromCube( mPlayer.mBuildType );
			if (design == null)
			{
				lbBuild = false;
			}
		}

		// Check permission
		if (lbBuild)
		{
			// Only builds that survived the earlier filters reach this check. A refusal is logged
			// with the block's terrain name.
			if (!BuildPermissionScript.instance.CanIBuild(mPlayer.mBuildType, mPlayer.mBuildValue))
			{
				lbBuild = false;
				Debug.Log ("Player does NOT have permission to build a " + TerrainData.mEntries[ mPlayer.mBuildType ].Name);
			}
		}

		// In survival, a delete frame calls only the dig script, so any build on that frame is
		// dropped. Outside survival, both flags go to BuildOrDelete, where the build is checked
		// first.
		if (lbDelete)
		{
			if (WorldScript.meGameMode == eGameMode.eSurvival)
			{
				mSurvivalDigScript.Dig( );
			}
			else
			{
				BuildOrDelete (lbBuild, lbDelete);
			}
		}
		else
		{
			// On frames without a delete, survival tells the dig script that digging has stopped.
			// Then any pending build runs; with lbBuild false the call does nothing.
			if (WorldScript.meGameMode == eGameMode.eSurvival)
				mSurvivalDigScript.FinishedSuperDig( );
			BuildOrDelete (lbBuild, lbDelete);
		}
	}
	/// <summary>
	/// Rewrites the picker's selection in place. Each listed cube type becomes
	/// MachinePlacementBlock with a fixed value; for example, a picked T4_Conduit becomes
	/// MachinePlacementBlock with value 16. Types not listed pass through unchanged. Because the
	/// picker itself is changed, later reads of selectBlockType see the placement type until the
	/// picker sets it again.
	/// </summary>
	public void OverrideBlockTypeAndValueForMultiblocks()
	{
		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.OrbitalEnergyTransmitter) // Sign
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock; // Multi-block
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 5;
		}

		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.PowerStorageBlock_T4) // Paintable Block
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 6;
		}

		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.T4_Conduit)// Ghost Block
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 16;
		}

		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.PowerStorageBlock_T5) // Check-point
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 7;
		}

		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.SolarPanel_MK2) // Player Wall
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 8;
		}

	
		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.FusionPowerPylon) // Logic monitor
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 10;
		}

		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.RefineryReactorVat) // Cryo Pod Wall
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 1;
		}

		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.JetTurbineGenerator) // Jet turbine+intake
		{
			// This type can't be resolved to a single part, so the code logs an error and falls
			// back to value 2.
			Debug.LogError ("Error, player Picked the jet turbine, but we dont know if it was intake or housing");
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 2;
		}

		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.Laboratory) // Food Crate
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 4;
		}

		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.GeothermalGenerator) // Boss Spawner
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 11;
		}

		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.MB_Ore_Extractor_Drill) // Sword Factory
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 12;
		}

		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.MB_Ore_Extractor_Motor) // Weapon Workbench
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 13;
		}

		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.BlastFurnace) // Turret Build Table
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 14;
		}

		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.ContinuousCastingBasin) // Turret Stand
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 15;
		}

		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.CargoLiftController) // Captured monster
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 17;
		}

		if (mLocalPlayer.mPlayerBlockPicker.selectBlockType == eCubeTypes.SpiderBotBase) // Terminal
		{
			mLocalPlayer.mPlayerBlockPicker.selectBlockType = eCubeTypes.MachinePlacementBlock;
			mLocalPlayer.mPlayerBlockPicker.selectBlockValue = 18;
		}
	}
	
	/// <summary>
	/// Applies a decided build or delete at the picker's target. Build is checked first, so if both
	/// flags are true only the build happens. Builds use the picker's face position; deletes use
	/// its block position.
	/// </summary>
	void BuildOrDelete( bool build, bool delete )
	{
		if( build )
		{		
			IdleBob.DidSuccessfulBuild = true;

			long lnX = mLocalPlayer.mPlayerBlockPicker.selectFaceX;
			long lnY = mLocalPlayer.mPlayerBlockPicker.selectFaceY; 
			long lnZ = mLocalPlayer.mPlayerBlockPicker.selectFaceZ;
			
			// Packs the face direction into the low bits and the player's orientation into the top
			// two bits. For face direction 4 and orientation 2 the byte is 4 | (2 << 6) = 132. The
			// byte cast keeps only eight bits, so only orientations 0 to 3 survive intact.
			byte flags = (byte)( mLocalPlayer.mPlayerBlockPicker.selectFaceDir | (mLocalPlayer.GetOrientationFlags() << 6) );
			
			// Use our new and improved "Orientation" system.
			if( CubeHelper.UsesOrientation( mPlayer.mBuildType ) )
			{
				// Send it through the network formulation in our frustrum.
				mLocalPlayer.mPlayerFrustrum.BuildOrientation( 
						mLocalPlayer.mPlayerBlockPicker.selectFaceSegment,
						lnX, lnY, lnZ, 
						mPlayer.mBuildType, 
						mPlayer.mBuildValue,
						(byte)flags );

				// Stats get true for orientation and embedded-object builds, and false for plain
				// cubes below.
				mLocalPlayer.mStats.BuildABlock( true );
			}
			else if( CubeHelper.HasEmbeddedObject( mPlayer.mBuildType ) )
			{
				// Copper wire ignores the face and orientation flags. BuildWire gives it
				// connection flags computed from its neighbours instead.
				if (mPlayer.mBuildType == eCubeTypes.CopperWire)
				{
					//wire
					BuildWire( );
				}
				else
				{
					mLocalPlayer.mPlayerFrustrum.BuildOrientation( 
						mLocalPlayer.mPlayerBlockPicker.selectFaceSegment,
						lnX, lnY, lnZ, 
						mPlayer.mBuildType, 
						mPlayer.mBuildValue,
						(byte)flags );
				}
				mLocalPlayer.mStats.BuildABlock( true );
			}
			else
			{
				// Plain cubes are written directly into the face segment using in-segment offsets.
				// The mask & 15 maps world X 37 to 5 and world X -1 to 15.
				BuildImmediate( mLocalPlayer.mPlayerBlockPicker.selectFaceSegment,
							(int)(lnX & 15L), (int)(lnY & 15L), (int)(lnZ & 15L),
							mPlayer.mBuildType, mPlayer.mBuildValue );

				// Structure detection runs only on the server, and it takes world coordinates.
				if (WorldScript.mbIsServer)
					StructureDetectionScript.instance.VoxelBuilt( mLocalPlayer.mPlayerFrustrum, lnX, lnY, lnZ, 
					                                             mPlayer.mBuildType, mPlayer.mBuildValue );

				mLocalPlayer.mStats.BuildABlock( false );
			}
		
			AudioHUDManager.instance.Build( WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos );

			// Build particles are centred on the face cell and point along the rotation decoded
			// from the packed flags. The torch flag is set only when the particle manager exists.
			if (SurvivalParticleManager.instance != null)
			{
				byte aimingFlags = (byte)(mLocalPlayer.mPlayerBlockPicker.selectFaceDir | (mLocalPlayer.GetOrientationFlags() << 6));
				Vector3 rot = SegmentCustomRenderer.GetRotationQuaternion(flags) * Vector3.forward;
				rot.Normalize();
				SurvivalParticleManager.instance.NetworkBuildParticles.transform.position = mLocalPlayer.mPlayerBlockPicker.selectFacePos + new Vector3(0.5f, 0.5f, 0.5f);
				SurvivalParticleManager.instance.NetworkBuildParticles.transform.forward = rot;
				SurvivalParticleManager.instance.NetworkBuildParticles.Emit(50);

				if (mPlayer.mBuildType == eCubeTypes.Torch)
				{
					//torch
					SurvivalLocalTemperature.mbJustBuiltTorch = true;
				}
			}
			// The workshop preview is flagged dirty after any edit made while a workshop is
			// attached.
			if (mLocalPlayer.mPlayer.mWorkshop != null)
			{
				LocalPlayerScript.mbWorkshopPreviewDirty = true;
			}
		}
		else if( delete )
		{
			// Type and value are captured before Dig overwrites the cell, so the dropped stack
			// matches what was removed.
			ushort cubeType = mLocalPlayer.mPlayerBlockPicker.selectBlockType;
			ushort cubeVal = mLocalPlayer.mPlayerBlockPicker.selectBlockValue;
			long lnX = mLocalPlayer.mPlayerBlockPicker.selectBlockX; 
			long lnY = mLocalPlayer.mPlayerBlockPicker.selectBlockY; 
			long lnZ = mLocalPlayer.mPlayerBlockPicker.selectBlockZ;
			
			Dig( mLocalPlayer.mPlayerBlockPicker.selectBlockSegment, lnX, lnY, lnZ );

			// Creative never drops a block; in other modes ShouldDropBlock decides. The stack's
			// velocity is twice the reverse of the player's forward vector.
			if (WorldScript.meGameMode != eGameMode.eCreative && BuildPermissionScript.ShouldDropBlock (cubeType))
			{
				ItemManager.DropNewCubeStack (cubeType, cubeVal, 1, lnX, lnY, lnZ, -mLocalPlayer.mForwards * 2.0f);
			}
			
			AudioHUDManager.instance.Delete( WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos );

			mLocalPlayer.mStats.DeleteABlock();
			if (mPlayer.mWorkshop != null)
			{
				LocalPlayerScript.mbWorkshopPreviewDirty = true;
			}
		}
	}

	/// <summary>
	/// Builds a copper wire whose flags record which of its six neighbours it connects to. Each
	/// check also adds the opposite bit to a neighbouring wire, so both ends agree: +Y is 1 and -Y
	/// is 2, +Z is 4 and -Z is 8, +X is 16 and -X is 32. A wire placed with a wire above and a
	/// generator at +X gets flags 1 | 16 = 17, and the wire above gains bit 2.
	/// </summary>
	void BuildWire( )
	{
		long lnX = mLocalPlayer.mPlayerBlockPicker.selectFaceX;
		long lnY = mLocalPlayer.mPlayerBlockPicker.selectFaceY; 
		long lnZ = mLocalPlayer.mPlayerBlockPicker.selectFaceZ;

		int flags = 0;
		if (CheckWireConnection(lnX, lnY+1, lnZ, 2))
			flags |= 1;
		if (CheckWireConnection(lnX, lnY-1, lnZ, 1))
			flags |= 2;
		if (CheckWireConnection(lnX, lnY, lnZ+1, 8))
			flags |= 4;
		if (CheckWireConnection(lnX, lnY, lnZ-1, 4))
			flags |= 8;
		if (CheckWireConnection(lnX-1, lnY, lnZ, 16))
			flags |= 32;
		if (CheckWireConnection(lnX+1, lnY, lnZ, 32))
			flags |= 16;

		if (flags > 0)
			Debug.Log ("Building wire with connections! flags: " + flags);

		mLocalPlayer.mPlayerFrustrum.BuildOrientation( 
			mLocalPlayer.mPlayerBlockPicker.selectFaceSegment,
			lnX, lnY, lnZ, 
			mPlayer.mBuildType, 
			mPlayer.mBuildValue,
			(byte)flags );
	}

	/// <summary>
	/// Returns true when the cell at (x, y, z) can join a new wire. A wire counts, and it is
	/// rewritten through BuildRotate with sourceflag OR'd into its flags. An entity cell counts
	/// when its entity is a power consumer or generator, or the cube is JetTurbineGenerator, and it
	/// is left unchanged. Cells in missing, ungenerated or destroyed segments never connect.
	/// </summary>
	bool CheckWireConnection(long x, long y, long z, int sourceflag)
	{
		ushort cube = mPlayer.mFrustrum.GetCube(x, y, z);
		Segment segment = mPlayer.mFrustrum.GetSegment(x, y, z);
		if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
		{
			return false;
		}
		if (cube == eCubeTypes.CopperWire) //wire
		{
			CubeData cubeData = mPlayer.mFrustrum.GetCubeData(x, y, z);
			byte flags = (byte)(cubeData.meFlags | sourceflag);
			mPlayer.mFrustrum.BuildRotate( 
				segment,
				x, y, z, 
				cube, 
				cubeData.mValue,
				(byte)flags );
			return true;
		}
		else if (CubeHelper.HasEntity(cube))
		{
			SegmentEntity entity = segment.SearchEntity(x, y, z);
			if (entity as PowerConsumerInterface != null || 
			    entity as GeneratorEntity != null ||
			    cube == eCubeTypes.JetTurbineGenerator)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Sets the whole selection; lItemType defaults to -1, which DoBuilding treats as no item. On
	/// the server, an unloaded custom design is queued for loading and an attached workshop is
	/// switched to it. A client instead flags its client thread to send the selection change. The
	/// HUD refreshes in both cases.
	/// </summary>
	public void SetBuildBlock( ushort lType, ushort lValue, int lItemType = -1 )
	{
		if (mPlayer == null)
		{
			Debug.LogError ("Error, mPlayer was null in SetBuildBlock!");
		}
		mPlayer.mBuildType = lType;
		mPlayer.mBuildValue = lValue;
		mPlayer.mBuildItem = lItemType;
		
		if( WorldScript.mbIsServer )
		{
			// Custom blocks.
			if (lType != 0)
			{
				if (CubeHelper.IsCustom(mPlayer.mBuildType))
				{
					int id = CustomObjectManager.instance.GetDesignIDFromCube( mPlayer.mBuildType );
					// A design id of -1 is skipped, so empty slots are never queued for loading.
					if (id != -1)
					{
						CustomObjectDesign design = CustomObjectManager.instance.GetDesign( id );
						if (!design.mbInited)
						{
							CustomObjectManager.instance.QueueLoadBuildableSlot( mPlayer.mBuildType );
						}
					}

					if (mPlayer.mWorkshop != null)
					{
						CustomObjectManager.instance.mWorkshopManager.ForceChangeDesign( mPlayer, mPlayer.mWorkshop, mPlayer.mBuildType );
					}
				}
			}
		}
		else
		{
			if (NetworkManager.instance == null)
				Debug.LogError ("Error, NetworkManager.instance was null in SetBuildBlock!");

			if (NetworkManager.instance.mClientThread == null)
				Debug.LogError ("Error, NetworkManager.instance.mClientThread was null in SetBuildBlock!");

			NetworkManager.instance.mClientThread.mbSendSelectionChange = true;
		}

		UpdateBuildHUD();	
	}
	
	/// <summary>
	/// Copies the picker's type and value, already overridden for multiblocks, into the player and
	/// leaves mBuildItem untouched. Unlike SetBuildBlock, the custom-design loading runs on clients
	/// too. Then HotBarManager, or else SurvivalHotBarManager, is told to show the sampled block,
	/// depending on which one is initialised.
	/// </summary>
	void BlockTypeSelectSampled()
	{
		mPlayer.mBuildType = mLocalPlayer.mPlayerBlockPicker.selectBlockType;
		mPlayer.mBuildValue = mLocalPlayer.mPlayerBlockPicker.selectBlockValue;

		// Custom blocks.
		if (CubeHelper.IsCustom(mPlayer.mBuildType))
		{
			int id = CustomObjectManager.instance.GetDesignIDFromCube( mPlayer.mBuildType );
			if (id != -1)
			{
				CustomObjectDesign design = CustomObjectManager.instance.GetDesign(id);
				if (!design.mbInited)
				{
					CustomObjectManager.instance.QueueLoadBuildableSlot( mPlayer.mBuildType );
				}
			}

			if (mPlayer.mWorkshop != null)
			{
				CustomObjectManager.instance.mWorkshopManager.ForceChangeDesign( mPlayer, mPlayer.mWorkshop, mPlayer.mBuildType );
			}
		}

		if (!WorldScript.mbIsServer)
		{
			NetworkManager.instance.mClientThread.mbSendSelectionChange = true;
		}

		if (HotBarManager.mbInited)
		{
			HotBarManager.instance.UpdateBlockSampled();
		}
		else if (SurvivalHotBarManager.mbInited)
		{
			SurvivalHotBarManager.instance.UpdateBlockSampled();
		}
	}
	
	/// <summary>
	/// Handles at most one entry per call and only ever looks at the head, so a waiting head entry
	/// holds back everything behind it. The entry is dropped with a warning if its segment is gone
	/// or its cell no longer holds an entity type. If the cell holds an entity type but no entity
	/// is found yet, the entry stays queued for a later call.
	/// </summary>
	public void UnityUpdate()
	{
		if (mItemApplicationQueue.Count > 0)
		{
			ItemApplicationQueueEntry entry;
			if (mItemApplicationQueue.TryPeek( out entry ))
			{
				Segment segment = WorldScript.mLocalPlayer.mFrustrum.GetSegment(entry.x, entry.y, entry.z);
				if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
				{
					// just drop it, task failed (segment is gone)
					Debug.LogWarning ("Item application failed, item dropped!");
					mItemApplicationQueue.Dequeue();
					return;
				}
				SegmentEntity target = segment.SearchEntity(entry.x, entry.y, entry.z);
				if (target == null)
				{
					if (!CubeHelper.HasEntity(segment.GetCube( entry.x, entry.y, entry.z )))
					{
						// just drop it, task failed (target is gone)
						Debug.LogWarning ("Item application failed, item dropped!");
						mItemApplicationQueue.Dequeue();
						return;
					}
					else
					{
						// ignore and wait for next update (entity might be pending decompression)
						return;
					}
				}
				// We're about to apply the build item, pop it off the queue
				mItemApplicationQueue.Dequeue();

				// The entry has already been dequeued, so a target without BuildByItemInterface
				// throws and the item is not retried.
				BuildByItemInterface buildInterface = target as BuildByItemInterface;
				if (buildInterface != null)
				{
					buildInterface.ApplyBuildItem( entry.item );
					// After applying the item locally, a client sends the same item and target to
					// the server as this class's ApplyBuildItem command.
					if (!WorldScript.mbIsServer)
						NetworkManager.instance.SendInterfaceCommand( InterfaceName, InterfaceApplyBuildItem, null, entry.item, target, 0);
					Debug.Log ("Applied " + ItemManager.GetItemName(entry.item) + " item to " + target.mType + " entity");
				}
				else
				{
					throw new AssertException("Could not apply " + ItemManager.GetItemName(entry.item) + " item to " + target.mType + " entity, it does not have a BuildByItemInterface!");
				}
			}
		}
	}
	/// <summary>
	/// Recomputes the HUD label and the current-block preview from the player's build type and
	/// value. An unloaded custom design shows loading text and a placeholder material. A loaded
	/// design shows its name, or "Unnamed" when the name is null or empty, and gets its mesh and
	/// the preview mesh. Ordinary types that are 0 or beyond TerrainData.mEntries leave the HUD
	/// unchanged.
	/// </summary>
	void UpdateBuildHUD()
	{
		if (CubeHelper.IsCustom(mPlayer.mBuildType))
		{
			int id = CustomObjectManager.instance.GetDesignIDFromCube( mPlayer.mBuildType );
			CustomObjectDesign design = CustomObjectManager.instance.GetDesign(id);
			if (design != null)
			{
				if (!design.mbInited)
				{
					HUDManager.mBuildString = "Loading Detail Block";
					CurrentBlockMaterialUpdate.instance.SetMaterial( 32511, 0);
				}
				else
				{
					if (string.IsNullOrEmpty(design.mName))
					{
						HUDManager.mBuildString = "Unnamed";
					}
					else
					{
						HUDManager.mBuildString = design.mName;
					}

					CurrentBlockMaterialUpdate.instance.SetMesh(design);
					SetCustomPreviewMesh();
				}
			}
			else
			{
				HUDManager.mBuildString = "Empty Detail slot";
				CurrentBlockMaterialUpdate.instance.SetMaterial( 32511, 0);
			}
		}
		else
		{
			if( mPlayer.mBuildType < TerrainData.mEntries.Length &&
				mPlayer.mBuildType != 0 )
			{
				HUDManager.mBuildString = TerrainData.GetNameForValue( mPlayer.mBuildType, mPlayer.mBuildValue);
			
				if( CurrentBlockMaterialUpdate.instance != null )
				{	
					if (CurrentBlockMaterialUpdate.instance == null)
						Debug.LogError ("Error, CurrentBlockMaterialUpdate.instance is null?");
					if (mPlayer == null)
						Debug.LogError ("Error, mPlayer was null?");
					CurrentBlockMaterialUpdate.instance.SetMaterial(mPlayer.mBuildType, mPlayer.mBuildValue );
				}
			}
		}
		
	}

	/// <summary>
	/// Always uses entry 0 of the shared custom mesh and material arrays, whatever design is
	/// selected.
	/// </summary>
	public void SetCustomPreviewMesh()
	{
		MeshFilter filter = mLocalPlayer.customBuildPreview.GetComponent<MeshFilter>();
		filter.mesh = SetUVOnCubeToTerrainIndex.customMeshes[0];
		MeshRenderer mr = mLocalPlayer.customBuildPreview.GetComponent<MeshRenderer>();
		mr.material = SetUVOnCubeToTerrainIndex.customMaterials[0];
	}
	
	// BUILD IMMEDIATE
	public void BuildImmediate( long x, long y, long z,
		ushort leType, ushort leValue )
	{
		// World-coordinate entry point. It returns without building when the segment is missing,
		// ungenerated or destroyed, and logs only the first two cases, then masks the coordinates
		// to in-segment offsets.
		Segment segment = mLocalPlayer.mPlayerFrustrum.GetSegment( x, y, z );
		if( segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed )
		{
			if (segment == null)
			{
				Debug.Log ("Null segment");
				return;
			}
			else if (!segment.mbInitialGenerationComplete)
			{
				Debug.Log ("mbInitialGenerationComplete false");
				return;
			}
			return;
		}
		int offsetX = (int)(x & 15L);
		int offsetY = (int)(y & 15L); 
		int offsetZ = (int)(z & 15L);
		
		BuildImmediate( segment, offsetX, offsetY, offsetZ, leType, leValue );
	}
	
	/// <summary>
	/// Writes the cube directly when possible. A dirty segment can't be written yet, so the order
	/// goes to the frustrum's Build at base plus offset instead. Otherwise an empty segment is
	/// populated first, the new type and value are stored, and a BuildOrder is queued.
	/// </summary>
	public void BuildImmediate( Segment segment, int x, int y, int z,
		ushort leType, ushort leValue )
	{
		if( segment == null )
		{
			Debug.LogWarning( "BuildImmediate had null segment!" );
			return;
		}

		if( segment.mbDirty )
		{
			// If the segment is dirty we cannot build immediately.
			// It must first be expanded to encompass its volume or risk destroying the terrain.
			
			// Queue it up to be built on the next frame.
			mLocalPlayer.mPlayerFrustrum.Build( segment, segment.baseX + x,  segment.baseY + y, segment.baseZ + z, leType, leValue );
		}
		else
		{
			if( segment.mbIsEmpty )
			{
				segment.PopulateEmptySegment();
			}
			if (segment.maCubes == null)
			{
				Debug.LogError ("Error, BuildImmediate segment had no maCubes? InitGenComp:" + segment.mbInitialGenerationComplete);
			}
			// Cubes are laid out Y-major in a 16×16×16 block, so offset (x 3, y 2, z 1) maps to
			// 512 + 16 + 3 = 531. The index range is 0 to 4095.
			int index = ( y << 8 ) + ( z << 4 ) + x;
			
			// New build data
			ushort leLastType = segment.maCubes[ index ];
			segment.maCubes[ index ] = leType;

			CubeData lData = segment.maCubeData[ index ];
			ushort leLastValue = lData.mValue;
			lData.mValue = leValue;
			segment.maCubeData[ index ] = lData;

			// Writing the same type and value is a no-op: nothing is queued and nothing is sent.
			if (leLastType == leType && leLastValue == leValue)
			{
				return;
			}
							
			// Forceeeee
			BuildOrder lOrder = new BuildOrder();
			lOrder.x = (byte)x;
			lOrder.y = (byte)y;
			lOrder.z = (byte)z;
			lOrder.type = leType;
			lOrder.val = leValue;

			// The command depends on both the old and the new type, which is why the old type was
			// read before being overwritten.
			lOrder.command = WorldScript.GetBuildCommand(leLastType, leType);

			// If the segment refuses the order, the previous type and value are restored, so the
			// arrays don't keep a change that wasn't queued. An accepted order kicks the node
			// worker to remesh now and is passed to the network manager.
			if (segment.QueueBuildOrder( ref lOrder ) == false)
			{
				segment.maCubes[ index ] = leLastType; // Put back, invalid data.
				lData.mValue = leLastValue; // Put back, invalid data.
				segment.maCubeData[ index ] = lData;
			} 
			else
			{	
				// Now we want an actual remesh, so kick the node update thread right away.
				WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();

				// Queue the update.
				NetworkManager.instance.QueueBuildOrder( segment, ref lOrder );
			}
		}
	}
	
	/// Dig:
	/// 
	/// Delete a block.
	public void Dig( Segment lSegment,
		long x, long y, long z )
	{
		// A delete is a build of cube type 1 with value 0 at the masked offsets. BuildImmediate
		// checks the segment only for null.
		int offsetX = (int)(x & 15L);
		int offsetY = (int)(y & 15L); 
		int offsetZ = (int)(z & 15L);
		
		BuildImmediate( lSegment, offsetX, offsetY, offsetZ, 1, 0 );
	}
	
	// Build Ignore Duplicates
	//
	// Method to spawn cubes if and only if
	// they do not already exist.
	// If we do spawn cubes return true.
	public bool BuildIgnoreDuplicates( Segment lSegment,
		long lnWorldX, long lnWorldY, long lnWorldZ, 
		ushort leType, ushort leValue )
	{
		// False means nothing was spawned, which includes segments that aren't ready.
		if( lSegment == null || !lSegment.mbInitialGenerationComplete || lSegment.mbDestroyed )
		{
			return false;
		}

		// Only an identical type and value count as a duplicate. Same type with a different value
		// still builds.
		ushort leExistingType = lSegment.GetCube( lnWorldX, lnWorldY, lnWorldZ );	
		if( leExistingType == leType )
		{
			CubeData lExistingData = lSegment.GetCubeData( lnWorldX, lnWorldY, lnWorldZ );
			if( lExistingData.mValue == leValue )
			{
				// Exists already.
				return false;
			}
		}

		if( lSegment.mbIsEmpty )
		{
			lSegment.PopulateEmptySegment();
		}

		// The frustrum receives offsets in 0 to 15, and its result is returned as whether anything
		// was spawned.
		int lnX = (int)(lnWorldX & 15L);
		int lnY = (int)(lnWorldY & 15L); 
		int lnZ = (int)(lnWorldZ & 15L);

		// Spawn
		return mLocalPlayer.mPlayerFrustrum.Build( lSegment,
				lnX, lnY, lnZ,
				leType, leValue );
	}
	
	/// <summary>
	/// Passes world coordinates to the frustrum and builds even when the cell already holds the
	/// same block. Unready segments drop the order with a warning and return false.
	/// </summary>
	public bool Build( long lnWorldX, long lnWorldY, long lnWorldZ, ushort leType, ushort leValue )
	{
		Segment lSegment = mLocalPlayer.mPlayerFrustrum.GetSegment( lnWorldX, lnWorldY, lnWorldZ );
		if( lSegment == null || !lSegment.mbInitialGenerationComplete || lSegment.mbDestroyed )
		{
			Debug.LogWarning ("Build order dropped, segment not ready");
			return false;
		}

		return mLocalPlayer.mPlayerFrustrum.Build( lSegment, lnWorldX, lnWorldY, lnWorldZ, leType, leValue );

	}
	
	/// <summary>
	/// Returns false without building for an unready segment. Otherwise it returns the frustrum's
	/// result, with the flags passed through unchanged.
	/// </summary>
	public bool BuildOrientation( long x, long y, long z, ushort leType, ushort leValue, byte leFlags )
	{
		// SPAWN
		Segment lSegment = mLocalPlayer.mPlayerFrustrum.GetSegment( x, y, z );
		if( lSegment == null || !lSegment.mbInitialGenerationComplete || lSegment.mbDestroyed )
		{
			return false;
		}

		return mLocalPlayer.mPlayerFrustrum.BuildOrientation(lSegment, 
			x, 
			y, 
			z, 
			leType, 
			leValue, 
			leFlags);
	}
	
	/// <summary>
	/// Forwards to the frustrum every time; a null segment is logged but still passed on.
	/// </summary>
	public void BuildRotate( Segment segment, long x, long y, long z, ushort leType, ushort leValue, byte leFlags )
	{
		if( segment == null )
		{
			Debug.LogError( "Segment was null in BuildRotate parent!" );
		}
		
		// SPAWN
		mLocalPlayer.mPlayerFrustrum.BuildRotate(segment, 
			x, 
			y, 
			z, 
			leType, 
			leValue, 
			leFlags);
	}

	/// <summary>
	/// Only queues the item. UnityUpdate applies it later, once an entity is found at these world
	/// coordinates.
	/// </summary>
	public void QueueItemApplication( ItemBase item, long x, long y, long z )
	{
		ItemApplicationQueueEntry entry = new ItemApplicationQueueEntry();
		entry.x = x;
		entry.y = y;
		entry.z = z;
		entry.item = item;
		mItemApplicationQueue.Enqueue( entry );
	}


	/// <summary>
	/// Used by HandleNetworkCommand. It quietly does nothing when the target lacks the interface or
	/// the item is null, whereas UnityUpdate throws.
	/// </summary>
	static void ApplyBuildItem( SegmentEntity target, ItemBase itemToApply )
	{
		BuildByItemInterface buildInterface = target as BuildByItemInterface;
		if (buildInterface != null && itemToApply != null)
		{
			buildInterface.ApplyBuildItem( itemToApply );
		}
	}

	/// <summary>
	/// Only InterfaceApplyBuildItem is recognised and other commands are ignored. Every call
	/// returns a response naming the command's target entity.
	/// </summary>
	public static NetworkInterfaceResponse HandleNetworkCommand( Player player, NetworkInterfaceCommand nic )
	{
		switch (nic.command)
		{
		case InterfaceApplyBuildItem:
			ApplyBuildItem( nic.target, nic.itemContext );
			break;
		}
		return new NetworkInterfaceResponse
		{
			entity = nic.target,
		};
	}

	/// <summary>
	/// One pending item application: the world coordinates of the target cell and the item to
	/// apply.
	/// </summary>
	public class ItemApplicationQueueEntry
	{
		public long x,y,z;
		public ItemBase item;
	}
}
