/*
 * Runs a wandering blob mob on the mob update thread. Init picks a variety and health from spawn
 * depth. MobUpdate, called each tick, handles death, healing and anger, then dispatches on mState
 * to one of two methods: UpdateIdle picks a one-block heading and switches to Moving, and
 * UpdateMove advances mBlockOffset and commits whole blocks through MobManager.MoveMob. Both call
 * CheckFalling to settle the mob onto ground, and item drops happen only on the server, from
 * TakeDamage and from death.
 */
using System;

public class BlobMob : MobEntity
{
	public const float MOVE_SPEED = 1.0f;
	public float idleTime = 0;
	private float moveTime;
	private Random rand;
	private RaycastRequest raycast;


	private float CurrentMoveSpeed = MOVE_SPEED;
	public enum State
	{
		Idle,
		Raycasting,
		Moving,
		Dead,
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
	public enum eBlobType
	{
		eBlob_Snow,
		eBlob_Green,
		eBlob_Sand,
		eBlob_Gold,
		eBlob_Magma,
		eBlob_Gray,
		eBlob_Blue,
		eBlob_Silver,

		eUnknown
	};
	public eBlobType meBlobType;

	public State mState = State.Idle;

	public bool mbRequestAttackOnPlayer = false;

	/// <summary>
	/// Health after Init, including the Hard multiplier; MobUpdate heals toward it and treats
	/// anything lower as wounded.
	/// </summary>
	public int mnStartHealth = 0;

	private int mnFallCount = 0;

	// constructors
	public BlobMob () : base(MobType.OozeBlob, SpawnableObjectEnum.Ooze_Mob)
	{
		rand = new Random();
		mState = State.Idle;
		mnHealth = 1; // to make sure he can't be killed via healing when he isn't spawned
		// new ones are in the Init function
	}

	/// <summary>
	/// A surviving blob on the server drops with a chance of half the damage in percent: 30 damage
	/// gives 15, so 15 rolls in 100 succeed, and 200 or more always drops. A killing blow returns
	/// before the roll, leaving the death drop to MobUpdate.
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
			Drop (1);
		}
		return mnHealth;
	}

	public int mnDeadFrames = 0;

	/// <summary>
	/// The depth bands are tested in order and don't overlap, so at most one matches. Depth -500
	/// falls in (-640, -448) and becomes Green with 250 health, while depth -100 matches none and
	/// goes to the Gray roll.
	/// </summary>
	public override void Init ()
	{
		base.Init ();



		meBlobType = eBlobType.eUnknown;

		long depth = mnY - WorldScript.mDefaultOffset;
		if (depth > -25)
		{
			meBlobType = eBlobType.eBlob_Snow;
			mnHealth = 75;
		}
		if (depth > -640 && depth < -448)
		{
			meBlobType = eBlobType.eBlob_Green;
			mnHealth = 250;
		}
		if (depth > -280 && depth < -168)
		{
			meBlobType = eBlobType.eBlob_Blue;
			mnHealth = 150;
		}
		if (depth < -872)
		{
			meBlobType = eBlobType.eBlob_Magma;
			mnHealth = 500;
		}
		// Squaring the random skews it toward 0 before scaling to 0..99, and subtracting the
		// negative depth/100 adds up to 8 for deeper spawns. Example: random 0.5 gives 0.25, so
		// nRand is 25; at depth -800 it becomes 33 and stays Gray. Values above 95 give Silver and
		// values above 100 give Gold.
		if (meBlobType == eBlobType.eUnknown)
		{
			meBlobType = eBlobType.eBlob_Gray;
			float fRand = (float)rand.NextDouble();
			fRand *= fRand;
			int nRand = (int)(fRand * 100);
			nRand -= (int)(depth / 100);
			if (nRand < 0)
			{
				nRand = 0;
			}
			if (nRand >= 0 && nRand <= 95)
			{
				mnHealth = 150;
				meBlobType = eBlobType.eBlob_Gray;
			}
			if (nRand > 95 && nRand <= 100)
			{
				mnHealth = 250;
				meBlobType = eBlobType.eBlob_Silver;
			}
			if (nRand > 100 && nRand <= 999)
			{
				mnHealth = 350;
				meBlobType = eBlobType.eBlob_Gold;
			}
			System.Console.WriteLine ("Spawning Blob type " + meBlobType + " at depth " + depth);

		}




		// Scaling happens before mnStartHealth is recorded, so healing targets the scaled value.
		if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Hard)
		{
			mnHealth *= 5;
		}
		mnStartHealth = mnHealth;
	}



	/// <summary>
	/// GetDropType returns 0 for varieties that drop a key instead of cubes. Those drop the item
	/// chosen by GetItemDrop with an upward vector, and all others drop lnCount cubes.
	/// </summary>
	private void Drop (int lnCount)
	{
		if (WorldScript.mbIsServer == false)
		{
			return;
		}
		ushort cubeToDrop = GetDropType ();
		if (cubeToDrop == 0) // Players shouldn't actually place cube 0, so use that as a flag to drop a key instead
		{
			int nKeyType = GetItemDrop ();
			ItemBase key = ItemManager.SpawnItem (nKeyType);
			ItemManager.instance.DropItem (key, mnX, mnY, mnZ, UnityEngine.Vector3.up);
		}
		else
		{
			Drop (cubeToDrop, lnCount);
		}
	}


	private void Drop (ushort lType, int lCount)
	{
		if (WorldScript.mbIsServer == false)
		{
			return;
		}
		ItemBase lcsUp = ItemManager.SpawnCubeStack (lType, TerrainData.GetDefaultValue (lType), lCount);
		ItemManager.instance.DropItem (lcsUp, mnX, mnY, mnZ, UnityEngine.Vector3.zero);
	}
	/// <summary>
	/// A percent roll against a per-variety chance (Snow 5, Gray 10, Silver 25, Gold 50, default 5)
	/// decides whether the variety's key replaces the blank key. Example: a Silver blob rolling 20
	/// returns 4008, while rolling 30 returns 4009.
	/// </summary>
	private int GetItemDrop ()
	{
		bool bDropKey = false;
		int nChance = 5;

		if (meBlobType == eBlobType.eBlob_Snow)
		{
			nChance = 5;
		}
		if (meBlobType == eBlobType.eBlob_Gray)
		{
			nChance = 10;
		}
		if (meBlobType == eBlobType.eBlob_Silver)
		{
			nChance = 25;
		}
		if (meBlobType == eBlobType.eBlob_Gold)
		{
			nChance = 50;
		}

		if (rand.Next (100) < nChance)
		{
			bDropKey = true;
		}

		int nKeyType = 4009; // Blank key
		if (bDropKey)
		{
			if (meBlobType == eBlobType.eBlob_Snow)
			{
				nKeyType = 4010;
			}
			if (meBlobType == eBlobType.eBlob_Gray)
			{
				nKeyType = 4008;
			}
			if (meBlobType == eBlobType.eBlob_Silver)
			{
				nKeyType = 4008;
			}
			if (meBlobType == eBlobType.eBlob_Gold)
			{
				nKeyType = 4008;
			}

		}
		return nKeyType;
	}

	private ushort GetDropType ()
	{
		if (meBlobType == eBlobType.eBlob_Blue)
		{
			return 151; // blue chunk
		}
		if (meBlobType == eBlobType.eBlob_Green)
		{
			return 153; // Green Chunk
		}
		if (meBlobType == eBlobType.eBlob_Magma)
		{
			return 168; // magma chunk
		}
		if (meBlobType == eBlobType.eBlob_Sand)
		{
			return 169; // sand chunk
		}
		if (meBlobType == eBlobType.eBlob_Snow)
		{
			return 0; // no item drop - drops a key
		}
		if (meBlobType == eBlobType.eBlob_Gray)
		{
			return 0; // no item drop - drops a key
		}
		if (meBlobType == eBlobType.eBlob_Silver)
		{
			return 0; // no item drop - drops a key
		}
		if (meBlobType == eBlobType.eBlob_Gold)
		{
			return 0; // no item drop - drops a key
		}
		return 7; // power chunk
	}


	// -- -- -- -- -- // updates // -- -- -- -- -- -- -- -- -- -- -- -- -- -- 
	public override void MobUpdate ()
	{
		UpdatePlayerDistanceInfo ();

		// The Dead check stops all processing after death. The health check below runs once: it
		// destroys the mob, drops, then sets Dead so later ticks don't repeat the drop.
		if (mState == State.Dead)
		{
			UnityEngine.Debug.LogWarning ("(LF)Mob " +mnServerID +  " has been dead for " + mnDeadFrames + " LF updates");
			mnDeadFrames++;
			return;
		}

		if (mnHealth <= 0)
		{
			UnityEngine.Debug.LogWarning ("Ooze " +mnServerID+ " died - asking for removal");
			MobManager.instance.DestroyMob (this);
			Drop (1);
			SetNewState (State.Dead);
			return;
		}
		// While wounded the blob heals one point per tick and moves four times faster. It requests
		// an attack only within 64 units and while mbInPlayerRange is set, and full health clears
		// both.
		if (mnHealth < mnStartHealth)
		{
			mnHealth++; // Heal slowly
			CurrentMoveSpeed = MOVE_SPEED * 4.0f;
			mbRequestAttackOnPlayer = true;
			if (mDistanceToPlayer > 64f)
			{
				mbRequestAttackOnPlayer = false;
			}
			if (mbInPlayerRange == false)
			{
				mbRequestAttackOnPlayer = false;
			}
		}
		else
		{
			mbRequestAttackOnPlayer = false;
			CurrentMoveSpeed = MOVE_SPEED;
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

		if (mbHasBeenNetworkUpdated)
		{
			mMoveDelta = mLook;
			SetNewState (State.Idle); // STOP ANIMATING!
			mbHasBeenNetworkUpdated = false;
		}

		switch (mState)
		{
			case State.Moving:
				UpdateMove ();
				break;
			case State.Idle:
				UpdateIdle ();
				break;
		}
	}

	/// <summary>
	/// mBlockOffset.y is zeroed so height changes only through CheckFalling's block moves. The
	/// crossing test reads the offset from before this tick's step and truncates toward zero.
	/// Example: offset x 0.9 plus a 0.4 step is stored as 1.3; next tick the step gives 1.7, the
	/// stored 1.3 has whole part 1, so MoveMob gets mnX+1 with x 0.7. A refused move returns to
	/// Idle.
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
				SetNewState (State.Idle);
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
	/// Returns true if the mob fell or sits inside a solid cube. A passable cube below moves the
	/// mob down one and recurses, so a whole drop finishes in one call; from the 11th consecutive
	/// cube each further one costs 15 damage on the server. Solid ground resets the count, and a
	/// solid own cube then lifts the mob only when the cube above is passable.
	/// </summary>
	private bool CheckFalling ()
	{
		ushort cube = GetCube (mnX, mnY - 1, mnZ);
		if (CubeHelper.IsTypeConsideredPassable (cube))
		{
			MobManager.instance.MoveMob (this, mnX, mnY - 1, mnZ, mBlockOffset);
			mnFallCount++;
			if (mnFallCount > 10 && WorldScript.mbIsServer && TakeDamage (15) > 0)
			{
				System.Console.WriteLine ("Blob just fell " + mnFallCount + " - hurting, " + mnHealth + "left!");
			}
			CheckFalling ();
			return true;
		}
		else
		{
			mnFallCount = 0;
		}
		ushort overLap = GetCube (mnX, mnY, mnZ);
		ushort aboveLap = GetCube (mnX, mnY + 1, mnZ);
		if (CubeHelper.IsTypeConsideredPassable (overLap) == false)
		{ // in a block
			if (CubeHelper.IsTypeConsideredPassable (aboveLap))
			{
				MobManager.instance.MoveMob (this, mnX, mnY + 1, mnZ, mBlockOffset);
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns 0 when the segment holding the coordinates is missing, still generating or
	/// destroyed; the range checks only log.
	/// </summary>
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
	/// When idleTime runs out, the stored heading drifts by -1, 0 or +1 per horizontal axis and is
	/// clamped to -1..1, so directions change gradually. From deltaX 1, a -1 roll gives 0 and a +1
	/// roll stays at 1. A zero heading waits 5 seconds.
	/// </summary>
	private void UpdateIdle ()
	{
		idleTime -= MobUpdateThread.mrPreviousUpdateTimeStep;
		CheckFalling ();

		mLook.y = 0; // NOT!
		if (idleTime <= 0)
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
			if (deltaX == 0 && deltaZ == 0)
			{
				idleTime = 5;
				return;
			}

			// The next two blocks along the heading, one level up, must be loaded and passable, or
			// the blob retries in one second. With heading (1,0,0) from (x,y,z), the probes are
			// (x+1,y+1,z) and (x+2,y+1,z).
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
				idleTime = 1;
				return;
			}
			mMoveDelta = new UnityEngine.Vector3 (deltaX, deltaY, deltaZ);

			mLook = mMoveDelta;
			// A move lasts one block of travel. At the wounded speed of 4 that is 0.25 seconds,
			// counted down in UpdateMove.
			mMoveTime = 1.0f / CurrentMoveSpeed;
			SetNewState (State.Moving);
		}
	}

	private void SetNewState (State leState)
	{
		mState = leState;
	}
}
