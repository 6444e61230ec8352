/*
 * A tower-defence wasp mob that flies to the central power hub and damages it. MobUpdate runs a
 * state machine: Idle picks a visible point near the hub and requests a raycast, Raycasting waits
 * for the result, and TryRoute then either starts a move or nudges the wasp up and toward the hub.
 * Moving advances the block offset each update and may retarget along a swoop ray, and Attacking
 * hits the hub once a second. At zero health it drops loot and turns Dead; if the hub is destroyed
 * the wasp rises and is removed after three seconds. Type, fly speed and speed scale are sent by
 * Read and Write.
 */
using UnityEngine;
using System;
using System.IO;

public class TD_WaspMob : MobEntity {

	public enum eWaspType {
		Normal,
		Fast,
		Heavy,
		Boss,
		Robot,
	};

		/// <summary>
		/// Vertical offset added to both ends of the swoop ray; InitHealth sets it per type, from
		/// -1 for Fast and Robot down to -8 for Boss.
		/// </summary>
		int mnSwoopOffset = -2;

		/// <summary>
		/// Base flying speed, reset by TryRoute to a random value from 1 to 2.98 each time a route
		/// starts, and sent by Write.
		/// </summary>
		float FLY_SPEED = 1f;

	public enum State
	{
		Idle,
		Raycasting,
		Moving,
		Dead,
		Attacking,
	};

	/// <summary>
	/// Zero, so an Idle wasp requests a new route on every Idle update.
	/// </summary>
	public const float ROUTE_INTERVAL = 0f;
	
	float routeTime;
	float moveTime;
	System.Random rand;
	RaycastRequest raycast;

	RaycastRequest CPHRayTarget;
	/// <summary>
	/// Pending ray toward a hub vis point, shifted by mnSwoopOffset; null when no swoop request is
	/// in flight.
	/// </summary>
	RaycastRequest SwoopRay;

	long mnTargetX, mnTargetY, mnTargetZ;
	long mnSwoopX, mnSwoopY, mnSwoopZ;
	Vector3 mTargetOffset;
	float mTargetDistance;
	public Vector3 mTargetDelta;

	long mnSourceX, mnSourceY, mnSourceZ;
	Vector3 mSourceOffset;

	/// <summary>
	/// Multiplier on FLY_SPEED set per type: 0.2 for Boss, 0.75 for Heavy and Robot, 1.5 for
	/// Normal; Fast gets 2 plus a threat bonus on a server and otherwise stays at 1.
	/// </summary>
	float mrSpeedScale = 1f;

	float mrStateTimer;

	/// <summary>
	/// Health after InitHealth's scaling; nothing in this class lowers it when damage is taken.
	/// </summary>
	public int mnPreDamageHealth;
	public int mnRaycastLock;

	public eWaspType mWaspType;
	int mnNumSuccessfulMoves;
	/// <summary>
	/// Raised by UpdateAttacking; WaspScript clears it and plays the attack effect and animation.
	/// </summary>
	public bool mbRequestAttackVisual;

	/// <summary>
	/// Seconds until the next hit on the hub; it starts at zero, so the first hit lands on the
	/// first Attacking update.
	/// </summary>
	float mrSwingTimer;

	public State mState;

	int mnUpdates;
	/// <summary>
	/// Counts failed route attempts; past 128, FindRoute asks for vis points in desperate mode.
	/// </summary>
	int mnRCFails;
	/// <summary>
	/// Once true, the wasp only rises until it is removed, and SetNewState refuses every change.
	/// </summary>
	public bool mbLeaving;

	/// <summary>
	/// The 50 health is replaced at once by InitHealth, which needs mWaspType to be set first.
	/// </summary>
	public TD_WaspMob (eWaspType lType) : base(MobType.TD_Wasp,SpawnableObjectEnum.MobWasp){
		mWaspType = lType;
		rand = new System.Random();
		mState = State.Idle;
		mnHealth = 50;
		mnPreDamageHealth = mnHealth;
		InitHealth();
		mnNumSuccessfulMoves = 0;
	}






	/// <summary>
	/// Sets health, swoop height and speed scale from the wasp type. Health is scaled by the spawn
	/// manager's health scalar and cut to a fifteenth on Peaceful, and mnPreDamageHealth is
	/// recorded after that cut.
	/// </summary>
	void InitHealth(){

		// Boss and Heavy health grows with the smoothed base threat: at threat 10 a Boss starts at
		// 327500 and a Heavy at 6400, before the health scalar.
		if (mWaspType == eWaspType.Boss)
			mnHealth = 312500 + (int)(MobSpawnManager.mrSmoothedBaseThreat * 1500);

		if (mWaspType == eWaspType.Heavy)
			mnHealth = 5000 + (int)(MobSpawnManager.mrSmoothedBaseThreat * 140);
		
		// Normal wasps are static base health
		if (mWaspType == eWaspType.Normal)
			mnHealth = 350;
		
		if (mWaspType == eWaspType.Fast)
			mnHealth = 150;
		
		if (mWaspType == eWaspType.Robot)
			mnHealth = 750000;

		if (mWaspType == eWaspType.Boss)
			mnSwoopOffset = -8;

		if (mWaspType == eWaspType.Heavy)
			mnSwoopOffset = -6;

		if (mWaspType == eWaspType.Normal)
			mnSwoopOffset = -2;

		if (mWaspType == eWaspType.Fast)
			mnSwoopOffset = -1;

		if (mWaspType == eWaspType.Robot)
			mnSwoopOffset = -1;

		if (mWaspType == eWaspType.Boss)
			mrSpeedScale = 0.2f;

		if (mWaspType == eWaspType.Heavy)
			mrSpeedScale = 0.75f;

		if (mWaspType == eWaspType.Normal)
			mrSpeedScale = 1.5f;

		if (mWaspType == eWaspType.Robot)
			mrSpeedScale = 0.75f;

		// Get faster as you play I guess
		if ( WorldScript.mbIsServer && mWaspType == eWaspType.Fast)
			mrSpeedScale = 2 + (int)(MobSpawnManager.mrSmoothedBaseThreat * 0.05f);

		// With a scalar of 2 a Normal wasp gets 700, and on Peaceful the integer division then
		// leaves 46.
		mnHealth = (int)( mnHealth * MobSpawnManager.mrHealthScalar );


		if ( DifficultySettings.MobDifficulty == MobDifficultyEnum.Peaceful )
		{
			mnHealth /= 15;
		}

		mnPreDamageHealth = mnHealth;

	}

	/// <summary>
	/// Maps the wasp type to its prefab before the base class spawns the object.
	/// </summary>
	public override void SpawnGameObject ()
	{
		if ( mWaspType == eWaspType.Normal )
			mObjectType = SpawnableObjectEnum.MobWasp;

		if ( mWaspType == eWaspType.Fast )
			mObjectType = SpawnableObjectEnum.MobWasp_Fast;

		if ( mWaspType == eWaspType.Heavy )
			mObjectType = SpawnableObjectEnum.MobWasp_Hard;

		if ( mWaspType == eWaspType.Boss )
			mObjectType = SpawnableObjectEnum.MobWasp_Boss;

		if ( mWaspType == eWaspType.Robot )
			mObjectType = SpawnableObjectEnum.Mob_RobotWasp;

		base.SpawnGameObject ();
	}
	/// <summary>
	/// Returns the remaining health, which can go below zero; death is handled on the next
	/// MobUpdate, not here.
	/// </summary>
	public override int TakeDamage (int lnDamage)
	{
		mnHealth -= lnDamage;
		return mnHealth;
	}
	public override void Init ()
	{
		base.Init ();
	}

	public override void MobUpdate ()
	{
		// A hub X of zero is taken to mean the hub has not loaded, so nothing else runs until it
		// has.
		if ( CentralPowerHub.mnCPH_X == 0 )
		{
			Debug.LogWarning("Warning, TD Wasp can't routefind towards CPH, CPH hasn't loaded!");
			return;
		}

		// Player distance is refreshed only on every tenth update.
		if ( mnUpdates % 10 == 0 )
			UpdatePlayerDistanceInfo();

		mnUpdates++;
		mrStateTimer += MobUpdateThread.mrPreviousUpdateTimeStep;


		// The death check comes first, so the kill is counted and loot dropped once, on the first
		// update with no health left.
		if ( mState != State.Dead && mnHealth <= 0 )
		{
			SetNewState(State.Dead);
			// Also assigned directly because SetNewState returns without a change while leaving or
			// after the hub is destroyed.
			mState = State.Dead;
			PlayerStats.instance.WaspsKilled ++;
			PlayerStats.instance.MarkStatsDirty();
			DropLoot();
			return;
		}



		// While leaving, the wasp climbs five blocks per update and the state machine below is
		// skipped.
		if ( CentralPowerHub.Destroyed || mbLeaving )
		{
			mLook = Vector3.up;


				
			if ( !mbLeaving )
			{
				// The timer is reset only on the first leaving update, so the three-second check
				// counts from the start of leaving.
				mrStateTimer = 0f;
				mbLeaving = true;
			}

				mnY += 5;

				MobManager.instance.MoveMob(this, mnX, mnY,mnZ, mBlockOffset);

			if ( mrStateTimer > 3f )
			{
				MobManager.instance.DestroyMob(this);
				return;
			}
			return;
		}

		switch ( mState )
		{
		case State.Raycasting:
		{
			// The raycast completes asynchronously; the wasp stays in Raycasting until a result is
			// set.
			if ( raycast.mResult != null )
			{
				TryRoute();
			}

		} break;

		case State.Attacking:

			UpdateAttacking();

			break;

		case State.Moving:
		{
			UpdateMove();
		} break;




		case State.Idle:
			{
				UpdateIdle();
			} break;

		case State.Dead:
			{
				UpdateDead();
			} break;

		}



	}

	void UpdateAttacking ()
	{
		mrSwingTimer -= MobUpdateThread.mrPreviousUpdateTimeStep;

		if ( mrSwingTimer < 0 )
		{
			// Robot wasps don't hit the hub: when the timer runs out they take more damage than
			// their health, so the next MobUpdate kills them.
			if ( mWaspType == eWaspType.Robot )
			{
				TakeDamage( 1 + mnHealth );
				return;
			}

			mbNetworkUpdateRequested = true;
			mbRequestAttackVisual = true;

			// Damage is 5, 10 for Heavy or 50 for Boss, dealt once per second as the timer is
			// reset to 1.
			int lnDamage = 5;

			if ( mWaspType == eWaspType.Heavy )
				lnDamage = 10;

			if ( mWaspType == eWaspType.Boss )
				lnDamage = 50;

			CentralPowerHub.Damage(lnDamage );

			mrSwingTimer = 1f;

		}
	}

	/// <summary>
	/// Each accepted change resets mrStateTimer, which UpdateDead reads as time spent in the state.
	/// </summary>
	void SetNewState ( State lNewState )
	{
		if ( mbLeaving )
		{
			Debug.LogWarning( mnServerID + " Wasp was set to a new state whilst leaving - new state was " + lNewState + ":" + Environment.StackTrace);
			return;
		}

		if ( CentralPowerHub.Destroyed && !mbLeaving )
		{
			Debug.LogWarning(mnServerID + " CPH Destroyed, Wasp was set to a new state but leaving is NOT true! new state was " + lNewState + ":" + Environment.StackTrace);
			return;
		}


		mState = lNewState;
		mrStateTimer = 0f;
	}

	void UpdateDead ()
	{
		// Three seconds after dying the mob is destroyed; re-entering Dead resets the timer.
		if ( mrStateTimer > 3f )
		{
			MobManager.instance.DestroyMob(this);

			mnY --;
			
			SetNewState(State.Dead);
			return;
		}
	}

	/// <summary>
	/// Server only. The base ID is 4001, 4003, 4005, 4007 or 4009; rolls of 98 and 99, two in a
	/// hundred, make it gold and take one off, giving an even ID.
	/// </summary>
	void DropLoot ()
	{
		if ( !WorldScript.mbIsServer )
			return;

		// Drop coin!
		int lnItemID = rand.Next(0, 5);
		
		lnItemID *= 2;
		lnItemID += 4001;

		bool lbGold = true;
		if ( rand.Next(0,100) <= 97 )
			lbGold=false;
		
		if ( lbGold )
			lnItemID --;

		// Gold Heavy drops become item 4010 on a roll of 50 or less, 51 times in 100.
		if ( rand.Next(0,100) <= 50 && lbGold && ( mWaspType == eWaspType.Heavy ) )
		{
			lnItemID = 4010;
		}

		// Normal wasps drop a non-gold coin only on a roll of 25 or less, 26 times in 100.
		if ( mWaspType == eWaspType.Normal && !lbGold && rand.Next(100) > 25 )
		{
			return;
		}

		// A Boss always drops a gold item from 4000, 4002 up to 4010, or 4011, to which a roll of
		// 4012 is changed.
		if ( mWaspType == eWaspType.Boss )
		{
			int newID = 4000 + (rand.Next (0,7) * 2);
			if ( newID == 4012 )
				newID = 4011;

			lnItemID = newID;

			lbGold = true;
		}

		
		ItemBase lItem = ItemManager.SpawnItem(lnItemID );
		
		if ( lItem == null )
		{
			Debug.LogError("Error, wasp incorectly tried to spawn item ID " + lnItemID );
		}
		else
		{
			DroppedItemData lDrop = ItemManager.instance.DropItem(lItem,mnX,mnY,mnZ,Vector3.zero);

			// If the drop at the wasp's position fails, it is retried at a random spot within 16
			// blocks of the hub on X and Z and 16 above it; a second failure drops nothing.
			if ( lDrop == null )
			{
				lDrop = ItemManager.instance.DropItem(lItem,
				                                      CentralPowerHub.mnCPH_X + rand.Next(-16,16),
				                                      CentralPowerHub.mnCPH_Y + 16,
				                                      CentralPowerHub.mnCPH_Z + rand.Next(-16,16),Vector3.zero);
				if ( lDrop == null )
					return;
			}

			// Gold drops get 12 * 60 * 60 = 43200 of remaining life.
			if ( !lbGold )
				lDrop.mrLifeRemaining /= 1;
			else
				lDrop.mrLifeRemaining = 12 * 60 * 60;
		}
	}

	/// <summary>
	/// Advances by FLY_SPEED times the timestep times mrSpeedScale: with FLY_SPEED 2, a 0.05 step
	/// and scale 1.5 that is 0.15 blocks, which is also taken off mTargetDistance.
	/// </summary>
	void UpdateMove ()
	{
		float lrMoveDelta = FLY_SPEED * MobUpdateThread.mrPreviousUpdateTimeStep * mrSpeedScale;
		
		if ( lrMoveDelta <= 0 )
		{
			Debug.LogError("Error, wasp only moved " + lrMoveDelta );
		}

		mTargetDistance -= lrMoveDelta;

		// The whole-block parts come from the offset before this step and are truncated toward
		// zero; for an offset of 1.2 on X and a 0.15 step, the wasp moves one block on X and keeps
		// 0.35.
		int lnOO_X = (int)mBlockOffset.x;
		int lnOO_Y = (int)mBlockOffset.y;
		int lnOO_Z = (int)mBlockOffset.z;

		Vector3 lNewOff = mBlockOffset + mTargetDelta * lrMoveDelta;
		
		if ( lnOO_X != 0 || lnOO_Y != 0 || lnOO_Z != 0 )
		{


			long lnNewX, lnNewY, lnNewZ;
			lnNewX = mnX + lnOO_X;
			lnNewY = mnY + lnOO_Y;
			lnNewZ = mnZ + lnOO_Z;
			
			lNewOff.x -= lnOO_X;
			lNewOff.y -= lnOO_Y;
			lNewOff.z -= lnOO_Z;


			// If MoveMob refuses the new block, the wasp goes Idle and that block is stored in the
			// hub's minecart coordinates.
			if ( !MobManager.instance.MoveMob(this, lnNewX, lnNewY, lnNewZ, lNewOff) )
			{
				SetNewState(State.Idle);
				CentralPowerHub.mnMinecartX = lnNewX;
				CentralPowerHub.mnMinecartY = lnNewY;
				CentralPowerHub.mnMinecartZ = lnNewZ;
			}

			// With more than 8 blocks left, one block crossing requests a swoop ray and a later
			// one reads it; a clear ray retargets the move to that vis point and drops the wasp a
			// block. The ray is cleared either way, so the next crossing requests a new one.
			if ( mTargetDistance > 8 )
			{
				if ( SwoopRay == null )
				{
					int lnValidCPH = CentralPowerHub.GetValidVisIndex(false);

					if ( lnValidCPH != -1 )
					{
						mnSwoopX = CentralPowerHub.mnCPH_Valid_Vis_X[lnValidCPH];
						mnSwoopY = CentralPowerHub.mnCPH_Valid_Vis_Y[lnValidCPH];
						mnSwoopZ = CentralPowerHub.mnCPH_Valid_Vis_Z[lnValidCPH];


						SwoopRay = RaycastManager.instance.RequestRaycast(mnX,mnY + mnSwoopOffset,mnZ, mBlockOffset, mnSwoopX, mnSwoopY  + mnSwoopOffset,mnSwoopZ, WorldHelper.DefaultBlockOffset);
						SwoopRay.mbHitStartCube = false;
					}
				}
				else
				{
					if ( SwoopRay.mResult != null && !SwoopRay.mResult.mbHitSomething && !SwoopRay.mResult.mbHitNullSegment )
					{
						mnY -= 1;

						mTargetDelta = SwoopRay.mDirection;
						mTargetDistance = SwoopRay.mLength;
						mnTargetX = mnSwoopX;
						mnTargetY = mnSwoopY;
						mnTargetZ = mnSwoopZ;
					}
					SwoopRay = null;
				}
			}
		}


		// The offset is stored even when no block was crossed, so it builds up until a whole block
		// is reached.
		mBlockOffset = lNewOff;

		// On arrival the wasp snaps to the target block, counts a successful move and starts
		// attacking.
		if ( mTargetDistance <= 0 )
		{
			// Snap us there.
			long lnTX = mnTargetX;
			long lnTY = mnTargetY;
			long lnTZ = mnTargetZ;
			
			mBlockOffset = mTargetOffset;
			
			mnNumSuccessfulMoves ++;

			MobManager.instance.MoveMob(this, lnTX, lnTY, lnTZ, lNewOff );
			
			SetNewState( TD_WaspMob.State.Attacking);
		}

	}


	void UpdateIdle ()
	{
		routeTime -= MobUpdateThread.mrPreviousUpdateTimeStep;

		if ( routeTime <= 0 )
		{
			FindRoute();


			routeTime = ROUTE_INTERVAL;
		}
	}



	/// <summary>
	/// Requests a ray to a hub vis point, ignoring the start cube; if no point is available (-1)
	/// the wasp stays Idle and tries again next update.
	/// </summary>
	void FindRoute ()
	{
		bool lbDesperate = false;

		if ( mnRCFails > 128 )
		{
			lbDesperate = true;
		}

		int lnValidCPH = CentralPowerHub.GetValidVisIndex( lbDesperate );

		if ( lnValidCPH != -1 )
		{
			mnTargetX = CentralPowerHub.mnCPH_Valid_Vis_X[lnValidCPH];
			mnTargetY = CentralPowerHub.mnCPH_Valid_Vis_Y[lnValidCPH];
			mnTargetZ = CentralPowerHub.mnCPH_Valid_Vis_Z[lnValidCPH];


			
			raycast = RaycastManager.instance.RequestRaycast(mnX,mnY,mnZ, mBlockOffset, mnTargetX,mnTargetY,mnTargetZ, WorldHelper.DefaultBlockOffset);

			raycast.mbHitStartCube = false;

			SetNewState( TD_WaspMob.State.Raycasting );


		}
	}
	
	/// <summary>
	/// Three outcomes: a null segment moves the wasp one block toward the hub on X and Z and
	/// sometimes up; a clear ray starts the move at a new random speed; a hit lifts the wasp one
	/// block with a random X and Z step. Both failure cases add to mnRCFails.
	/// </summary>
	void TryRoute ()
	{
		if ( raycast.mResult.mbHitNullSegment )
		{
			// Let's just get angry and go to a higher altitude until we see something that we can do something about
			SetNewState(State.Idle);

			if ( mnX < CentralPowerHub.mnCPH_X )
				mnX ++;

			if ( mnX > CentralPowerHub.mnCPH_X )
				mnX--;

			if ( mnZ < CentralPowerHub.mnCPH_Z )
				mnZ ++;

			if ( mnZ > CentralPowerHub.mnCPH_Z )
				mnZ --;

			// Rises only 10 times in 100, and only while below 16 blocks over the hub.
			if ( mnY < CentralPowerHub.mnCPH_Y + 16 && rand.Next(100) < 10 )
				mnY ++;

			
			if ( !MobManager.instance.MoveMob(this, mnX, mnY,mnZ, mBlockOffset ) )
			{
				 CentralPowerHub.mnMinecartX = mnX;
	             CentralPowerHub.mnMinecartY = mnY;
	             CentralPowerHub.mnMinecartZ = mnZ;
			}

			if ( mType == MobType.TD_RobotWasp )
				Debug.LogWarning("Wasp raised and came closer due to intervening null segment");

			mnRCFails ++;
			return;
		}
		if ( !raycast.mResult.mbHitSomething )
		{
			
			mTargetOffset = raycast.mResult.mHitOffset;
			mTargetDistance = raycast.mLength;
			mTargetDelta = raycast.mDirection;
			
			mnSourceX = mnX;
			mnSourceY = mnY;
			mnSourceZ = mnZ;
			mSourceOffset = mBlockOffset;
			
			SetNewState( TD_WaspMob.State.Moving);

			FLY_SPEED = (rand.Next(50,150) / 50f);
			
			raycast = null;
			return;
		}

		// Uh oh!
		SetNewState(State.Idle);

		mnNumSuccessfulMoves ++;
		mnY ++;
		// rand.Next(-1,2) gives -1, 0 or 1.
		mnX+=rand.Next(-1,2);
		mnZ+=rand.Next(-1,2);

		MobManager.instance.MoveMob(this, mnX, mnY,mnZ, mBlockOffset );
		mnRCFails ++;



		raycast = null;
	}

	/// <summary>
	/// Reads in Write's order: type as a byte, then FLY_SPEED and mrSpeedScale as floats.
	/// </summary>
	public override void Read (BinaryReader reader, int version)
	{
		mWaspType = (eWaspType)reader.ReadByte();

		FLY_SPEED = reader.ReadSingle();
		mrSpeedScale = reader.ReadSingle();
	}
	public override void Write (BinaryWriter writer)
	{
		writer.Write((byte)mWaspType);
		writer.Write(FLY_SPEED );
		writer.Write(mrSpeedScale );
	}
}
