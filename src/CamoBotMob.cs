/*
 * Runs a camouflaged bot mob that hides, wanders, chases the player when provoked and drains power
 * storage blocks. MobUpdate first settles hiding and anger, then handles death and healing and
 * sets speed from AngerTime. It then dispatches on mState to UpdateMove, UpdateIdle, UpdateHiding
 * or inline draining of mSuckTarget. CheckFalling, called from every movement path, can start
 * draining or provoke a hiding bot. Damage, or falling while hiding, sets mbRequestAttackOnPlayer
 * with 30 seconds of AngerTime, which points UpdateIdle at the local player.
 */
using System;

public class CamoBotMob : MobEntity
{
	public const float MOVE_SPEED = 4.0f;
	public float idleTime = 0;
	private float moveTime;
	private Random rand;
	private RaycastRequest raycast;


	private float CurrentMoveSpeed = 1.0f;
	public enum State
	{
		Idle,
		Moving,
		Hiding,
		Dead,
		SuckingPower,
		Unknown,
		WindUp,
	};

	private float mMoveTime = 0;
	public UnityEngine.Vector3 mMoveDelta;

	private long mnSourceX;
	private long mnSourceY;
	private long mnSourceZ;
	private UnityEngine.Vector3 mSourceOffset;
	private int deltaX = 0;
	private int deltaZ = 0;
	private int deltaY = 0;


	public State mState = State.Idle;

	public bool mbRequestAttackOnPlayer = false;

	/// <summary>
	/// Seconds of anger left, counted down in MobUpdate; once it drops below zero the attack
	/// request clears. While calm it is held at 0.
	/// </summary>
	public float AngerTime = 0;

	public int mnStartHealth = 0;

	/// <summary>
	/// Block being drained; set by CheckFalling or HeadTowardsPSB and rechecked for null or
	/// deletion every tick.
	/// </summary>
	private PowerStorageBlock mSuckTarget = null;

	// constructors
	public CamoBotMob () : base(MobType.CamoBot, SpawnableObjectEnum.CamoBot_Mob)
	{
		rand = new Random();
		mState = State.Idle;
		// new ones are in the Init function
	}

	/// <summary>
	/// A surviving bot on the server drops one camo cube with a chance of half the damage in
	/// percent, so 40 damage gives 20 in 100. If it isn't already angry, it becomes angry for 30
	/// seconds and returns to Idle, ending hiding or draining.
	/// </summary>
	public override int TakeDamage (int lnDamage)
	{
		base.TakeDamage (lnDamage);

		if (mnHealth <= 0)
		{
			return mnHealth;
		}


		if (WorldScript.mbIsServer && rand.Next (0, 100) < (int)(lnDamage*0.5f))
		{
			Drop (GetDropType (), 1);
		}
		if (mbRequestAttackOnPlayer == false)
		{
			AngerTime = 30.0f;
			mbRequestAttackOnPlayer = true;
			SetNewState (State.Idle);
		}
		return mnHealth;
	}

	public int mnDeadFrames = 0;

	public override void Init ()
	{
		base.Init ();


		mnHealth = 250;

		mnStartHealth = mnHealth;
	}



	private void Drop (ushort lType, int lCount)
	{
		ItemBase lcsUp = ItemManager.SpawnCubeStack (lType, TerrainData.GetDefaultValue (lType), lCount);
		ItemManager.instance.DropItem (lcsUp, mnX, mnY, mnZ, UnityEngine.Vector3.zero);
	}

	private ushort GetDropType ()
	{
		return 166; // Camo Extra
	}


	public override void MobUpdate ()
	{
		UpdatePlayerDistanceInfo ();

		// A calm bot that isn't draining power hides when mDotWithPlayerForwards is positive and
		// the player is within 32 units.
		if (mbRequestAttackOnPlayer == false)
		{
			if (mState != State.SuckingPower)
			{
				if (mDotWithPlayerForwards > 0 && mDistanceToPlayer < 32.0f)
				{
					SetNewState (State.Hiding);
				}
			}
			AngerTime = 0;
		}
		else
		{
			AngerTime -= MobUpdateThread.mrPreviousUpdateTimeStep;
			if (AngerTime < 0)
			{
				mbRequestAttackOnPlayer = false;
			}
		}

		// The death branch runs once: it destroys the mob, drops, unlocks the kill achievement and
		// sets Dead, which the check above turns into an early return on later ticks.
		if (mState == State.Dead)
		{
			UnityEngine.Debug.LogWarning ("(LF)Mob has been dead for " + mnDeadFrames + " LF updates");
			mnDeadFrames++;
			return;
		}

		if (mnHealth <= 0)
		{
			UnityEngine.Debug.LogWarning ("Mob died - asking for removal");
			MobManager.instance.DestroyMob (this);
			Drop (GetDropType (), 1);
			SetNewState (State.Dead);
			Achievements.UnlockAchievementDelayed (Achievements.eAchievements.eCamobotKilled);
			return;
		}
		if (mnHealth < mnStartHealth)
		{
			mnHealth++; // Heal slowly
		}

		if (AngerTime <= 0)
		{
			CurrentMoveSpeed = MOVE_SPEED;
		}
		else
		{
			CurrentMoveSpeed = MOVE_SPEED * 4.0f;
		}

		if (mnX < 100000)
		{
			UnityEngine.Debug.LogError ("Error, either you travelled 500 light years, or the mob is lost!");
		}
		if (mnY < 100000)
		{
			UnityEngine.Debug.LogError ("Error, either you travelled 500 light years, or the mob is lost!");
		}
		if (mnZ < 100000)
		{
			UnityEngine.Debug.LogError ("Error, either you travelled 500 light years, or the mob is lost!");
		}


		switch (mState)
		{
			case State.Moving:
				UpdateMove ();
				break;
			case State.Idle:
				UpdateIdle ();
				break;
			case State.Hiding:
				UpdateHiding ();
				break;
			// Takes 16 power per tick while the target holds more than 32, so 100 falls to 84, 68,
			// 52, 36 and stops at 20. The bot is held at the block centre meanwhile.
			case State.SuckingPower:
				if (mSuckTarget == null || mSuckTarget.mbDelete == true)
				{
					SetNewState (State.Idle);
					return;
				}
				if (mSuckTarget.mrCurrentPower > 32.0f)
				{
					mSuckTarget.mrCurrentPower -= 16.0f;
				}
				mBlockOffset = new UnityEngine.Vector3 (0.5f, 0.5f, 0.5f);
				break;
		}
	}



	/// <summary>
	/// CheckFalling runs first because it may start draining a block below, and the early return
	/// keeps the hiding pose from overriding that. Otherwise the bot stays centred facing +z until
	/// idleTime runs out.
	/// </summary>
	private void UpdateHiding () // Updates the hiding cooldowns
	{
		idleTime -= MobUpdateThread.mrPreviousUpdateTimeStep;
		CheckFalling ();
		if (mState == State.SuckingPower)
		{
			return;
		}

		mBlockOffset = new UnityEngine.Vector3 (0.5f, 0.5f, 0.5f); // Center on block

		mLook.x = 0;
		mLook.y = 0; // NOT!
		mLook.z = 1;

		if (idleTime <= 0)
		{
			SetNewState (State.Idle);
		}
	}

	/// <summary>
	/// Advances the fractional offset by heading × speed × timestep and commits whole-block parts
	/// through MoveMob. It returns to Idle when a move is refused or mMoveTime runs out. Zeroing
	/// the y offset leaves height changes to CheckFalling.
	/// </summary>
	private void UpdateMove ()
	{
		mBlockOffset.y = 0; // NO CHEATING!
		float moveDelta = CurrentMoveSpeed * MobUpdateThread.mrPreviousUpdateTimeStep;
		mMoveTime -= MobUpdateThread.mrPreviousUpdateTimeStep;

		UnityEngine.Vector3 position = mBlockOffset + (mMoveDelta * moveDelta);
		CheckFalling ();

		int deltaX = (int)mBlockOffset.x;
		int deltaY = (int)mBlockOffset.y;
		int deltaZ = (int)mBlockOffset.z;

		if (deltaX != 0 || deltaY != 0 || deltaZ != 0)
		{
			long lX = mnX + deltaX;
			long lY = mnY + deltaY;
			long lZ = mnZ + deltaZ;
			position.x -= deltaX;
			position.y -= deltaY;
			position.z -= deltaZ;
			if (MobManager.instance.MoveMob (this, lX, lY, lZ, position) == false)
			{
				mState = State.Idle;
				SetNewState (State.Idle);
				UnityEngine.Debug.Log ("CamoBot Move failed");
			}
		}
		else
		{
			mBlockOffset = position;
		}
		if (mMoveTime <= 0)
		{
			SetNewState (State.Idle);
		}
	}

	/// <summary>
	/// Unless the bot is already draining, a power storage block directly below, in a loaded
	/// segment with a fetchable entity, becomes the drain target; heading and offset reset and it
	/// returns false without falling. Otherwise a passable cube below moves the bot down and
	/// recurses to the ground, and a calm hiding bot that falls turns angry. Inside a solid cube it
	/// always moves up one.
	/// </summary>
	private bool CheckFalling ()
	{
		ushort cubeUnder = GetCube (mnX, mnY - 1, mnZ);


		if (mState != State.SuckingPower)
		{
			if (cubeUnder == eCubeTypes.PowerStorageBlock) // Grab a power block
			{
				Segment lgSeg = WorldScript.instance.GetSegment (mnX, mnY - 1, mnZ);
				if (lgSeg != null && lgSeg.mbInitialGenerationComplete && lgSeg.mbDestroyed == false)
				{
					PowerStorageBlock pPower = lgSeg.FetchEntity (eSegmentEntity.PowerStorageBlock, mnX, mnY - 1, mnZ) as PowerStorageBlock;
					if (pPower != null)
					{
						mSuckTarget = pPower;
						SetNewState (State.SuckingPower);
						deltaX = 0;
						deltaY = 0;
						deltaZ = 0;
						mBlockOffset = UnityEngine.Vector3.zero;
						return false;
					}
				}
			}
		}

		if (CubeHelper.IsTypeConsideredPassable (cubeUnder))
		{
			MobManager.instance.MoveMob (this, mnX, mnY - 1, mnZ, mBlockOffset);
			if (mState == State.Hiding && mbRequestAttackOnPlayer == false)
			{
				UnityEngine.Debug.LogWarning ("CamoBot was disturbed! Attacking player!");
				AngerTime = 30.0f;
				mbRequestAttackOnPlayer = true;
				SetNewState (State.Idle);
			}
			CheckFalling ();
			return true;
		}
		ushort overLap = GetCube (mnX, mnY, mnZ);
		ushort aboveLap = GetCube (mnX, mnY + 1, mnZ);
		if (CubeHelper.IsTypeConsideredPassable (overLap) == false)
		{ // in a block
			if (CubeHelper.IsTypeConsideredPassable (aboveLap))
			{
				MobManager.instance.MoveMob (this, mnX, mnY + 1, mnZ, mBlockOffset);
			}
			else
			{
				MobManager.instance.MoveMob (this, mnX, mnY + 1, mnZ, mBlockOffset); // UnstickMe
			}
			return true;
		}
		return false;
	}

	public ushort GetCube(long lTestX, long lTestY, long lTestZ)
	{
		if (lTestX < 100000)
		{
			UnityEngine.Debug.LogError ("Error, either you travelled 500 light years, or the mob is lost! X is " + lTestX );
		}
		if (lTestY < 100000)
		{
			UnityEngine.Debug.LogError ("Error, either you travelled 500 light years, or the mob is lost! Y is " + lTestY );
		}
		if (lTestZ < 100000)
		{
			UnityEngine.Debug.LogError ("Error, either you travelled 500 light years, or the mob is lost! Z is " + lTestZ );
		}
		long nSegmentBaseX;
		long nSegmentBaseY;
		long nSegmentBaseZ;
		WorldHelper.GetSegmentCoords (lTestX, lTestY, lTestZ, out nSegmentBaseX, out nSegmentBaseY, out nSegmentBaseZ);
		Segment lgSegm = WorldScript.instance.GetSegment (nSegmentBaseX, nSegmentBaseY, nSegmentBaseZ);
		if (lgSegm == null || lgSegm.mbInitialGenerationComplete == false || lgSegm.mbDestroyed)
		{
			return 0;
		}
		return lgSegm.GetCube (lTestX, lTestY, lTestZ);
	}

	/// <summary>
	/// When idleTime expires, the heading drifts by -1..1 per axis half the time and is clamped to
	/// -1..1. A calm bot with no heading hides for 5 seconds. An angry bot aims at the local player
	/// instead, and a calm one aims at the first entity in slot 19 of its segment's mEntities,
	/// stopping here if that starts draining.
	/// </summary>
	private void UpdateIdle ()
	{
		idleTime -= MobUpdateThread.mrPreviousUpdateTimeStep;
		CheckFalling ();

		mLook.y = 0; // NOT!
		if (idleTime <= 0)
		{
			if (rand.Next (10) < 5)
			{
				deltaX += rand.Next (-1, 2);
				deltaY += deltaY;
				deltaZ += rand.Next (-1, 2);
				if (deltaX < -1)
				{
					deltaX = -1;
				}
				if (deltaZ < -1)
				{
					deltaZ = -1;
				}
				if (deltaX > 1)
				{
					deltaX = 1;
				}
				if (deltaZ > 1)
				{
					deltaZ = 1;
				}
			}
			if (deltaX == 0 && deltaZ == 0 && mbRequestAttackOnPlayer == false)
			{
				SetNewState (State.Hiding);
				idleTime = 5;
				return;
			}

			if (mbRequestAttackOnPlayer)
			{	
				if (GameState.PlayerSpawnedAndHadUpdates)
				{
					// Clamping makes each move a single step toward the player: +7 on x and -3 on
					// z give heading (1, -1).
					deltaX = (int)(WorldScript.instance.localPlayerInstance.mPlayer.mnWorldX - mnX);
					deltaZ = (int)(WorldScript.instance.localPlayerInstance.mPlayer.mnWorldZ - mnZ);
					if (deltaX < -1)
					{
						deltaX = -1;
					}
					if (deltaZ < -1)
					{
						deltaZ = -1;
					}
					if (deltaX > 1)
					{
						deltaX = 1;
					}
					if (deltaZ > 1)
					{
						deltaZ = 1;
					}
				}
			}
			else
			{
				if (mSegment != null
				   && mSegment.mEntities != null
				   && mSegment.mEntities [19] != null
				   && mSegment.mEntities [19].Count > 0
				)
				{
					SegmentEntity lPSB = mSegment.mEntities [19] [0];
					HeadTowardsPSB (lPSB);
					if (mState == State.SuckingPower)
					{
						return;
					}
				}
			}

			// An unloaded probe retries in one second, while a solid one makes the bot hide for
			// five seconds.
			ushort lNewDest = GetCube (mnX + deltaX, mnY + deltaY + 1, mnZ + deltaZ);
			ushort lDest2 = GetCube (mnX + deltaX + deltaX, mnY + deltaY + deltaY + 1, mnZ + deltaZ + deltaZ);
			if (lNewDest == 0 || lDest2 == 0)
			{
				idleTime = 1;
				return;
			}
			if (
				CubeHelper.IsTypeConsideredPassable (lNewDest) == false ||
				CubeHelper.IsTypeConsideredPassable (lDest2) == false
			)
			{
				SetNewState (State.Hiding);
				idleTime = 5;
				return;
			}

			mMoveDelta = new UnityEngine.Vector3 (deltaX, deltaY, deltaZ);

			mLook = mMoveDelta;
			mMoveTime = 1.0f / CurrentMoveSpeed;
			SetNewState (State.Moving);
		}
	}

	/// <summary>
	/// Aims the heading one step toward the entity's x and z, clamped to -1..1. If the cube at that
	/// neighbouring position, at height mnY + deltaY, is a power storage block, the bot starts
	/// draining it. Null or other entity types leave the heading unchanged.
	/// </summary>
	private void HeadTowardsPSB (SegmentEntity lPSB)
	{
		if (lPSB == null)
		{
			return;
		}
		if (lPSB.mType != eSegmentEntity.PowerStorageBlock)
		{
			return;
		}
		deltaX = (int)(lPSB.mnX - mnX);
		deltaZ = (int)(lPSB.mnZ - mnZ);

		if (deltaX < -1)
		{
			deltaX = -1;
		}
		if (deltaZ < -1)
		{
			deltaZ = -1;
		}
		if (deltaX > 1)
		{
			deltaX = 1;
		}
		if (deltaZ > 1)
		{
			deltaZ = 1;
		}

		ushort cubeUnder = GetCube (mnX + deltaX, mnY + deltaY, mnZ + deltaZ);
		if (cubeUnder == eCubeTypes.PowerStorageBlock) // Grab a power block
		{
			mSuckTarget = (PowerStorageBlock)lPSB;
			SetNewState (State.SuckingPower);
			deltaX = 0;
			deltaY = 0;
			deltaZ = 0;
			mBlockOffset = UnityEngine.Vector3.zero;
		}
	}

	private void SetNewState (State leState)
	{
		mState = leState;
	}


}
