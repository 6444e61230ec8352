/*
 * A wandering wasp mob that flies short random hops. Idle picks a random target 2 to 4 blocks away
 * on each axis and requests a raycast; Raycasting waits for the result, and TryRoute starts a move
 * when the path is clear or returns to Idle. Moving advances at FLY_SPEED until the target is
 * reached. When health runs out it drops a coin, counts the kill and is destroyed three seconds
 * later.
 */
using UnityEngine;
using System;

public class WaspMob : MobEntity {

	public enum State
	{
		Idle,
		Raycasting,
		Moving,
		Dead,
	};

	public const float ROUTE_INTERVAL = 0f;
	/// <summary>
	/// A hop to an offset of 3, -3, 3 is about 5.2 blocks, which at this speed takes about 21
	/// seconds.
	/// </summary>
	public const float FLY_SPEED = 0.25f;
	
	
	float routeTime;
	float moveTime;
	System.Random rand;
	RaycastRequest raycast;
	long mnTargetX, mnTargetY, mnTargetZ;
	Vector3 mTargetOffset;
	float mTargetDistance;
	public Vector3 mTargetDelta;

	long mnSourceX, mnSourceY, mnSourceZ;
	Vector3 mSourceOffset;

	float mrStateTimer;

	public State mState;

	/// <summary>
	/// Only read by DropLoot; nothing in this class sets it.
	/// </summary>
	bool mbHeavilyArmoured;

	public WaspMob() : base (MobType.Wasp, SpawnableObjectEnum.MobWasp)
	{
		rand = new System.Random();
		mState = State.Idle;
		mnHealth = 50;
	}

	public override void Init ()
	{
		base.Init ();
	}
	
	
	public override void MobUpdate ()
	{
		mrStateTimer += MobUpdateThread.mrPreviousUpdateTimeStep;

		// There is no return after dying, so the Dead case runs in this same update with a fresh
		// timer.
		if ( mState != State.Dead && mnHealth <= 0 )
		{
			SetNewState(State.Dead);
			PlayerStats.instance.WaspsKilled ++;
			PlayerStats.instance.MarkStatsDirty();
			DropLoot();
		}



		switch ( mState )
		{
		case State.Raycasting:
		{
			if ( raycast.mResult != null )
			{
				TryRoute();
			}
			
		} break;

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

	void SetNewState ( State lNewState )
	{
		mState = lNewState;
		mrStateTimer = 0f;
	}

	void UpdateDead ()
	{
		if ( mrStateTimer > 3f )
		{
			MobManager.instance.DestroyMob(this);
			
			mnY--;
			
			SetNewState(State.Dead);
			return;
		}
	}

	void DropLoot ()
	{
		// Drop coin!
		int lnItemID = rand.Next(0, 3);

		// The ID base is 0, 2 or 4. Heavily armoured wasps turn 0 into -2, and 2 becomes 4. After
		// adding 4002 and the minus one that comes 91 times in 100, the IDs are mostly 4001 (3999
		// when heavily armoured) or 4005.
		lnItemID *= 2;

		if ( lnItemID == 0 && mbHeavilyArmoured )
		{
			lnItemID = -2;
		}

		if ( lnItemID == 2 )
			lnItemID += 2;

		lnItemID += 4002;

		if ( rand.Next(0,100) <= 90 )
			lnItemID --;

		ItemBase lItem = ItemManager.SpawnItem(lnItemID );
		ItemManager.instance.DropItem(lItem,mnX,mnY,mnZ,Vector3.zero);
	}

	void UpdateMove ()
	{
		// Here the whole-block part is taken from the offset after the step, and MoveMob is called
		// every update; a refused move or arrival sends the wasp back to Idle.
		float lrMoveDelta = FLY_SPEED * MobUpdateThread.mrPreviousUpdateTimeStep;
		
		mTargetDistance -= lrMoveDelta;
		
		Vector3 lVel = mBlockOffset + mTargetDelta * lrMoveDelta;

		int lnOO_X = (int)lVel.x;
		int lnOO_Y = (int)lVel.y;
		int lnOO_Z = (int)lVel.z;

		long lnNewX, lnNewY, lnNewZ;

		lnNewX = mnX + lnOO_X;
		lnNewY = mnY + lnOO_Y;
		lnNewZ = mnZ + lnOO_Z;

		lVel.x -= lnOO_X;
		lVel.y -= lnOO_Y;
		lVel.z -= lnOO_Z;


		
		// On arrival the target block replaces the computed one, but the offset passed to MoveMob
		// is still the stepped remainder.
		if ( mTargetDistance <= 0 )
		{
			// Snap us there.

			lnNewX = mnTargetX;
			lnNewY = mnTargetY;
			lnNewZ = mnTargetZ;
			
			mBlockOffset = mTargetOffset;
		}

		if ( !MobManager.instance.MoveMob(this, lnNewX, lnNewY, lnNewZ, lVel ) )
		{
			mState = State.Idle;
		}

		if ( mTargetDistance <= 0 )
		{


			mState = State.Idle;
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

	void FindRoute ()
	{

		// rand.Next(2,5) gives 2, 3 or 4; X and Z flip sign half the time and Y three times in
		// four, so hops lean downward.
		int lnX = rand.Next(2,5);
		int lnY = rand.Next(2,5);
		int lnZ = rand.Next(2,5);

		if (rand.Next(100) < 50 )
			lnX = -lnX;

		if (rand.Next(100) < 75 )
			lnY = -lnY;

		if (rand.Next(100) < 50 )
			lnZ = -lnZ;

		mnTargetX = mnX + lnX;
		mnTargetY = mnY + lnY;
		mnTargetZ = mnZ + lnZ;

		raycast = RaycastManager.instance.RequestRaycast(mnX,mnY,mnZ, mBlockOffset, mnX + lnX, mnY + lnY,mnZ + lnZ, WorldHelper.DefaultBlockOffset);

		mState = State.Raycasting;
	}
	
	/// <summary>
	/// Any hit drops the request and returns to Idle, so FindRoute picks another target on the next
	/// update.
	/// </summary>
	void TryRoute ()
	{
		if ( !raycast.mResult.mbHitSomething )
		{
			
			mTargetOffset = raycast.mResult.mHitOffset;
			mTargetDistance = raycast.mLength;
			mTargetDelta = raycast.mDirection;
			
			mnSourceX = mnX;
			mnSourceY = mnY;
			mnSourceZ = mnZ;
			mSourceOffset = mBlockOffset;

			
			
			mState = State.Moving;
			
			
			raycast = null;
			return;
		}
		
		// Uh Oh! I better sit choking for a second!
		
		mState = State.Idle;
		Debug.Log ("Raycast obstructed, idling");


		
		
		raycast = null;
	}
}
