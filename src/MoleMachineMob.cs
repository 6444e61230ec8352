/*
 * A tier-one mole machine mob that tunnels along +Z. Each MobUpdate refreshes the player distance
 * info, handles death, regenerates health and then runs either the Idle or the Moving state.
 * UpdateIdle waits out idleTime, probes two cells ahead one block above the mob's feet, and starts
 * a timed move if both cells are loaded and passable. UpdateMove advances the block offset and,
 * once a whole block has been crossed, moves the mob through MobManager and digs air in a 5×5 face
 * ahead of it. A network update resets the mob to Idle and uses the received look direction as its
 * move delta.
 */
using UnityEngine;
using System;

public class MoleMachineMob : MobEntity
{
	public enum State
	{
		Idle,
		Raycasting,
		Moving,
		Dead
	}

	public const float MOVE_SPEED = 1f;

	public float idleTime;

	private float moveTime;

	private System.Random rand;

	private RaycastRequest raycast;

	/// <summary>
	/// Divides into mMoveTime in UpdateIdle; at 1, a move lasts one second.
	/// </summary>
	private float CurrentMoveSpeed = 1f;

	private float mMoveTime;

	public Vector3 mMoveDelta;

	private long mnSourceX;

	private long mnSourceY;

	private long mnSourceZ;

	private Vector3 mSourceOffset;

	/// <summary>
	/// Move direction; UpdateIdle sets it to (0, 0, 1) each time, and UpdateMove uses deltaZ to
	/// place the dig face.
	/// </summary>
	private int deltaX;

	private int deltaZ;

	private int deltaY;

	public State mState;

	public bool mbDrillActive;

	public bool mbRequestAttackOnPlayer;

	public int mnStartHealth;

	public int mnDeadFrames;

	public MoleMachineMob()
		: base(MobType.MoleMachine_T1, SpawnableObjectEnum.Mob_Mole_T1)
	{
		rand = new System.Random();
		mState = State.Idle;
		// Init copies this value into mnStartHealth, the cap that MobUpdate regenerates toward.
		mnHealth = 1;
		mBlockOffset = Vector3.zero;
	}

	public override int TakeDamage(int lnDamage)
	{
		base.TakeDamage(lnDamage);
		// A killing blow never rolls a drop; the death drop of five items happens in MobUpdate.
		if (mnHealth <= 0)
		{
			return mnHealth;
		}
		// Drops are rolled only on the server.
		if ((bool)WorldScript.mbIsServer)
		{
			int lnRoll = rand.Next(0, 100);
			// The chance in percent is damage × 2.5, truncated; 10 damage gives 25, so a roll from
			// 0 to 99 drops 25% of the time, and 40 or more damage always drops.
			if (lnRoll < (int)((float)lnDamage * 2.5f))
			{
				Drop(GetDropType(), 1);
			}
		}
		return mnHealth;
	}

	public override void Init()
	{
		base.Init();
		mnStartHealth = mnHealth;
	}

	private void Drop(ushort lType, int lCount)
	{
		// Builds a stack of lCount cubes of lType with that type's default value and drops it at
		// the mob's block with zero offset.
		ItemBase lItem = ItemManager.SpawnCubeStack(lType, TerrainData.GetDefaultValue(lType), lCount);
		ItemManager.instance.DropItem(lItem, mnX, mnY, mnZ, Vector3.zero);
	}

	private ushort GetDropType()
	{
		return 7;
	}

	public override void MobUpdate()
	{
		UpdatePlayerDistanceInfo();
		// A dead mob stays in the update loop but only logs and counts frames, because DestroyMob
		// was already requested when it died.
		if (mState == State.Dead)
		{
			Debug.LogWarning("(LF)Mob " + mnServerID + " has been dead for " + mnDeadFrames + " LF updates");
			mnDeadFrames++;
			return;
		}
		if (mnHealth <= 0)
		{
			Debug.LogWarning("Ooze " + mnServerID + " died - asking for removal");
			MobManager.instance.DestroyMob(this);
			Drop(GetDropType(), 5);
			SetNewState(State.Dead);
			return;
		}
		if (mnHealth < mnStartHealth)
		{
			// Regenerates one point per update until it reaches mnStartHealth.
			mnHealth++;
			CurrentMoveSpeed = 1f;
		}
		else
		{
			CurrentMoveSpeed = 1f;
		}
		if (mnX < 100000)
		{
			Debug.LogError("Error, either you travelled 500 light years, or the mob is lost!");
		}
		if (mnY < 100000)
		{
			Debug.LogError("Error, either you travelled 500 light years, or the mob is lost!");
		}
		if (mnZ < 100000)
		{
			Debug.LogError("Error, either you travelled 500 light years, or the mob is lost!");
		}
		if (mbHasBeenNetworkUpdated)
		{
			// The look direction sent by the server becomes the move delta, the state goes back to
			// Idle, and the flag is consumed.
			mMoveDelta = mLook;
			SetNewState(State.Idle);
			mbHasBeenNetworkUpdated = false;
		}
		switch (mState)
		{
		case State.Moving:
			UpdateMove();
			break;
		case State.Idle:
			UpdateIdle();
			break;
		}
	}

	private void UpdateMove()
	{
		mBlockOffset.y = 0f;
		// Speed is one block per second; for example, a 0.02 s step moves 0.02 blocks along
		// mMoveDelta.
		float lrStep = 1f * MobUpdateThread.mrPreviousUpdateTimeStep;
		mMoveTime -= MobUpdateThread.mrPreviousUpdateTimeStep;
		Vector3 lNewOffset = mBlockOffset + mMoveDelta * lrStep;
		CheckFalling();
		// Truncation toward zero means a block is crossed only once an offset component reaches
		// magnitude 1.
		int lnBlocksX = (int)mBlockOffset.x;
		int lnBlocksY = (int)mBlockOffset.y;
		int lnBlocksZ = (int)mBlockOffset.z;
		if (lnBlocksX != 0 || lnBlocksY != 0 || lnBlocksZ != 0)
		{
			long lnNewX = this.mnX + lnBlocksX;
			long lnNewY = mnY + lnBlocksY;
			long lnNewZ = mnZ + lnBlocksZ;
			lNewOffset.x -= lnBlocksX;
			lNewOffset.y -= lnBlocksY;
			lNewOffset.z -= lnBlocksZ;
			// If MoveMob fails, the state goes to Idle, but the digging below still runs.
			if (!MobManager.instance.MoveMob(this, lnNewX, lnNewY, lnNewZ, lNewOffset))
			{
				SetNewState(State.Idle);
				Debug.Log("MoleMachine Move failed");
			}
			long lBuildX = lnNewX;
			// Clears a single cell two blocks up and six blocks ahead along deltaZ.
			long lBuildY = lnNewY + 2;
			long lBuildZ = lnNewZ + (long)deltaZ * 6L;
			Vector3 lDebugPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(lBuildX, lBuildY, lBuildZ);
			SurvivalParticleManager.mLastDebugLFPos = lDebugPos;
			DigOut(lBuildX, lBuildY, lBuildZ);
			lBuildZ = lnNewZ + deltaZ * 5;
			// Clears a face 5 wide (x from -2 to 2) and 5 tall (y from 0 to 4), five blocks ahead
			// along deltaZ.
			for (int i = -2; i < 3; i++)
			{
				for (int j = 0; j < 5; j++)
				{
					lBuildX = lnNewX + i;
					lBuildY = lnNewY + j;
					DigOut(lBuildX, lBuildY, lBuildZ);
				}
			}
		}
		else
		{
			mBlockOffset = lNewOffset;
		}
		if (mMoveTime <= 0f)
		{
			SetNewState(State.Idle);
		}
	}

	private void DigOut(long lBuildX, long lBuildY, long lBuildZ)
	{
		Segment segment = WorldScript.instance.GetSegment(lBuildX, lBuildY, lBuildZ);
		// Cells in missing, ungenerated or destroyed segments are skipped without any notice.
		if (!(segment == null) && segment.mbInitialGenerationComplete && !segment.mbDestroyed)
		{
			WorldScript.instance.BuildFromEntity(segment, lBuildX, lBuildY, lBuildZ, eCubeTypes.Air, TerrainData.GetDefaultValue(eCubeTypes.Air));
		}
	}

	/// <summary>
	/// Recurses down one block at a time while the cell below is passable, so the recursion depth
	/// equals the fall height; if the mob's own cell is solid and the cell above is passable, it
	/// steps up one block. Returns true if it moved or is blocked.
	/// </summary>
	private bool CheckFalling()
	{
		ushort lCubeBelow = GetCube(mnX, mnY - 1, mnZ);
		if (CubeHelper.IsTypeConsideredPassable(lCubeBelow))
		{
			MobManager.instance.MoveMob(this, mnX, mnY - 1, mnZ, mBlockOffset);
			CheckFalling();
			return true;
		}
		ushort lCube = GetCube(mnX, mnY, mnZ);
		ushort lCubeAbove = GetCube(mnX, mnY + 1, mnZ);
		if (!CubeHelper.IsTypeConsideredPassable(lCube))
		{
			if (CubeHelper.IsTypeConsideredPassable(lCubeAbove))
			{
				MobManager.instance.MoveMob(this, mnX, mnY + 1, mnZ, mBlockOffset);
			}
			return true;
		}
		return false;
	}

	public ushort GetCube(long lTestX, long lTestY, long lTestZ)
	{
		if (lTestX < 100000)
		{
			Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! X is " + lTestX);
		}
		if (lTestY < 100000)
		{
			Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! Y is " + lTestY);
		}
		if (lTestZ < 100000)
		{
			Debug.LogError("Error, either you travelled 500 light years, or the mob is lost! Z is " + lTestZ);
		}
		long lSegmentX;
		long lSegmentY;
		long lSegmentZ;
		WorldHelper.GetSegmentCoords(lTestX, lTestY, lTestZ, out lSegmentX, out lSegmentY, out lSegmentZ);
		Segment segment = WorldScript.instance.GetSegment(lSegmentX, lSegmentY, lSegmentZ);
		// Missing, ungenerated or destroyed segments read as 0; the low-coordinate checks above
		// only log and do not stop the lookup.
		if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
		{
			return 0;
		}
		return segment.GetCube(lTestX, lTestY, lTestZ);
	}

	private void UpdateIdle()
	{
		// Counts down by the thread's time step each update; the probe runs only once idleTime
		// reaches 0.
		idleTime -= MobUpdateThread.mrPreviousUpdateTimeStep;
		mLook.y = 0f;
		if (!(idleTime <= 0f))
		{
			return;
		}
		deltaX = 0;
		deltaY = 0;
		deltaZ = 1;
		if (deltaX == 0 && deltaZ == 0)
		{
			idleTime = 5f;
			return;
		}
		ushort lCubeAhead = GetCube(mnX + deltaX, mnY + deltaY + 1, mnZ + deltaZ);
		ushort lCubeTwoAhead = GetCube(mnX + deltaX + deltaX, mnY + deltaY + deltaY + 1, mnZ + deltaZ + deltaZ);
		// Both probe cells must be loaded (not NULL); otherwise the mob retries after 1 second.
		if (lCubeAhead != eCubeTypes.NULL && lCubeTwoAhead != eCubeTypes.NULL)
		{
			if (!CubeHelper.IsTypeConsideredPassable(lCubeAhead) || !CubeHelper.IsTypeConsideredPassable(lCubeTwoAhead))
			{
				idleTime = 1f;
				return;
			}
			mMoveDelta = new Vector3(deltaX, deltaY, deltaZ);
			mLook = mMoveDelta;
			// UpdateMove counts this down and returns the mob to Idle when it reaches 0.
			mMoveTime = 1f / CurrentMoveSpeed;
			SetNewState(State.Moving);
		}
		else
		{
			idleTime = 1f;
		}
	}

	private void SetNewState(State leState)
	{
		mState = leState;
	}
}
