/*
 * Runs a vertical piston lift whose platform travels up a 3×3 column above its base cube.
 * LowFrequencyUpdate scans that column into shaftClearance and levelClearance, and
 * UpdateSafeExtents turns those flags into the mnSafeMinExtend and mnSafeMaxExtend bounds.
 * HandleFixedUpdate reads the local player's position to choose a state (idle, moving to the
 * player, or transporting). It then drives mrSpeed and mrCurrentExtend inside those bounds, spends
 * and regenerates gas, and keeps platform and piston colliders registered with the player.
 * UnityUpdate binds the GameObject once, then applies pending range changes and drives glow and
 * travel audio from speed. The save data holds the range, rest flag, extent, gas and safe extents,
 * while network updates carry only the range.
 */
using System.IO;
using UnityEngine;

public class T1_LiftEntity : MachineEntity
{
	/// <summary>
	/// Set whenever the range, rest mode, loaded data or compressor status changes; UnityUpdate
	/// consumes it by copying the range into mnTravelDist and recomputing the safe extents.
	/// </summary>
	private bool mbUnityEntityNeedsUpdating;
	private int mnLFUpdates;
	public bool mbLinkedToGO;
	public bool mbManualControlAttached;
	private bool mbStopSFXQueued;
	public float mrStoredGas;
	/// <summary>
	/// Indexed [x offset, level, z offset], where both offsets run 0..2 around the base column and
	/// level 0 is the cube row just above the base; true means that cube is passable.
	/// </summary>
	public bool[,,] shaftClearance;
	/// <summary>
	/// True for a level only when all nine cells of shaftClearance at that level are passable.
	/// </summary>
	public bool[] levelClearance;
	/// <summary>
	/// Next level scanned when the player is not nearby; it wraps at mnMaxPossibleExtend + 1 +
	/// mnPlayerOcclusionSpace.
	/// </summary>
	public int mnRoundRobin;
	public float mrCurrentExtend;
	public int mnSafeMinExtend;
	public bool mbExtended;
	/// <summary>
	/// Grows by 0.2 on each LowFrequencyUpdate and is reset by HasPoweredCompressor;
	/// mbHasPoweredCompressor stays true only while it is at most 30.
	/// </summary>
	public float mrTimeSinceLastPoweredCompressorNotification;
	[HideInInspector]
	public float mrCurrentGas;
	public bool mbManuallyControlled;
	public float mrSpeed;
	private bool mbControllingPlayer;
	public bool mbPlayerIsNearby;
	private eLiftDirection meCurrentDirection;
	private eLiftState meState;
	public bool mbHasPoweredCompressor;
	/// <summary>
	/// Seconds left to wait at a safe end before reversing; while positive, the lift neither
	/// accelerates nor moves.
	/// </summary>
	private float mrPauseTimer;
	private float mrLiftDestination;
	/// <summary>
	/// The target after clamping only to 0..mnTravelDist, so the real destination can be widened
	/// again when the safe extents grow.
	/// </summary>
	private float mrDesiredLiftDestination;
	public LiftEntityUnity mLiftEntity;
	private float mrStartAudioDebounce;
	private AudioSource AudioTravelLoop;
	private AudioSource mWorkAudio;
	private AudioSource mArriveAudio;
	private MaterialPropertyBlock mMPB;
	/// <summary>
	/// Player-set range that becomes mnTravelDist on the next UnityUpdate that sees
	/// mbUnityEntityNeedsUpdating.
	/// </summary>
	public int mnExtendRange = 64;
	public bool mbRestAtBottom = true;
	public float mrMaxStoredGas = 4f;
	public float mrMaxGas = 24f;
	public int mnMaxPossibleExtend = 256;
	/// <summary>
	/// Headroom levels above the platform that must also be clear before the platform may rise to a
	/// level.
	/// </summary>
	public int mnPlayerOcclusionSpace = 2;
	public int mnMaxExtendWithoutCompressor = 64;
	public int mnTravelDist = 120;
	public int mnSafeMaxExtend = 120;
	/// <summary>
	/// -1 means no collider is registered with the local player.
	/// </summary>
	private int mnColliderRef = -1;
	private int mnColliderPistonRef = -1;
	private float mrMaxSpeed = 12f;
	private float mrMaxEmptySpeed = 32f;
	private float mrMaxNoGasSpeed = 3f;
	private float mrEmptyAcceleration = 6f;
	private float mrRegularAcceleration = 2f;
	private float mrManualAcceleration = 3f;
	private float mrMaxPauseTime = 5f;
	private float mrBaseGasRegen = 0.025f;
	private float mrGasUsageRate = 1f;
	private float mrNearbyAbove = 8f;
	private float mrNearbyBelow = 5f;
	private float mrNearbyHorizontal = 5f;
	private float mrOnLiftDist = 1.3f;
	private float mrCallLiftDist = 8.05f;

	public T1_LiftEntity(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue)
		: base(eSegmentEntity.T1_Lift, SpawnableObjectEnum.Lift_T1, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		// Field initialisers run first, so with the default 256 and 2 both arrays get 259 levels.
		shaftClearance = new bool[3, mnMaxPossibleExtend + 1 + mnPlayerOcclusionSpace, 3];
		levelClearance = new bool[mnMaxPossibleExtend + 1 + mnPlayerOcclusionSpace];
		base.mbNeedsLowFrequencyUpdate = true;
		base.mbNeedsUnityUpdate = true;
		mrMaxGas = 24f;
		mrCurrentGas = mrMaxGas;
		// With a server load distance below 8, the extend allowed without a powered compressor
		// drops from 64 to 32.
		if (WorldScript.mbIsServer && WorldScript.instance.mnLoadDistance < 8)
		{
			mnMaxExtendWithoutCompressor = 32;
		}
		if (!mSegment.mbIsQueuedForUpdate)
		{
			WorldScript.instance.mSegmentUpdater.AddSegment(mSegment);
		}
	}

	/// <summary>
	/// Cycles the range upward by 1 or 8 and wraps to 8 once it passes mnMaxPossibleExtend; for
	/// example, 250 + 8 = 258 wraps to 8, and 256 + 1 also wraps to 8.
	/// </summary>
	public void AlterExtendRange(bool lbFineControl)
	{
		if (lbFineControl)
		{
			mnExtendRange++;
		}
		else
		{
			mnExtendRange += 8;
		}
		if (mnExtendRange > mnMaxPossibleExtend)
		{
			mnExtendRange = 8;
		}
		mbUnityEntityNeedsUpdating = true;
		MarkDirtyDelayed();
		RequestImmediateNetworkUpdate();
	}

	/// <summary>
	/// Clamps to 0..mnMaxPossibleExtend; the new value reaches mnTravelDist only on the next
	/// UnityUpdate.
	/// </summary>
	public void SetRange(int newRange)
	{
		if (newRange < 0)
		{
			newRange = 0;
		}
		if (newRange > mnMaxPossibleExtend)
		{
			newRange = mnMaxPossibleExtend;
		}
		mnExtendRange = newRange;
		mbUnityEntityNeedsUpdating = true;
		MarkDirtyDelayed();
		RequestImmediateNetworkUpdate();
	}

	public void FlipExtendType()
	{
		mbRestAtBottom = !mbRestAtBottom;
		mbUnityEntityNeedsUpdating = true;
		MarkDirtyDelayed();
	}

	/// <summary>
	/// Clearing mbLinkedToGO makes UnityUpdate bind again to the next spawned GameObject, and
	/// HandleLiftRemoved drops the player colliders.
	/// </summary>
	public override void DropGameObject()
	{
		if (mLiftEntity != null)
		{
			mLiftEntity.DroppingEntity();
			mLiftEntity = null;
		}
		base.DropGameObject();
		mbLinkedToGO = false;
		HandleLiftRemoved();
	}

	/// <summary>
	/// The collider cleanup runs only when a Unity-side lift is still attached.
	/// </summary>
	public override void OnDelete()
	{
		if (!object.ReferenceEquals(mLiftEntity, null))
		{
			mLiftEntity.DroppingEntity();
			mLiftEntity = null;
			HandleLiftRemoved();
		}
		base.OnDelete();
	}

	public override bool ShouldSave()
	{
		return true;
	}

	/// <summary>
	/// The field order and the three trailing floats must match Read exactly.
	/// </summary>
	public override void Write(BinaryWriter writer)
	{
		float padding = 0f;
		writer.Write(mnExtendRange);
		writer.Write(mbRestAtBottom);
		writer.Write(mrCurrentExtend);
		writer.Write(mrCurrentGas);
		writer.Write(mnSafeMinExtend);
		writer.Write(mnSafeMaxExtend);
		writer.Write(padding);
		writer.Write(padding);
		writer.Write(padding);
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		// Every loaded value is clamped to the ranges the arrays and extents can hold.
		mnExtendRange = Mathf.Clamp(reader.ReadInt32(), 0, mnMaxPossibleExtend);
		mbRestAtBottom = reader.ReadBoolean();
		mrCurrentExtend = reader.ReadSingle();
		mrCurrentGas = reader.ReadSingle();
		mnSafeMinExtend = reader.ReadInt32();
		mnSafeMaxExtend = reader.ReadInt32();
		if (mnSafeMinExtend < 0)
		{
			mnSafeMinExtend = 0;
		}
		if (mnSafeMaxExtend > mnMaxPossibleExtend)
		{
			mnSafeMaxExtend = mnMaxPossibleExtend;
		}
		// Clients cap the safe max and current extent at 64, as UpdateSafeExtents does.
		if (!WorldScript.mbIsServer)
		{
			if (mnSafeMaxExtend > 64)
			{
				mnSafeMaxExtend = 64;
			}
			if (mrCurrentExtend > 64f)
			{
				mrCurrentExtend = 64f;
			}
		}
		// Marks the saved safe span plus its headroom as clear, so the lift can move before the
		// scans have rebuilt the flags.
		for (int i = mnSafeMinExtend; i < mnSafeMaxExtend + 1 + mnPlayerOcclusionSpace; i++)
		{
			levelClearance[i] = true;
			for (int j = 0; j < 3; j++)
			{
				for (int k = 0; k < 3; k++)
				{
					shaftClearance[j, i, k] = true;
				}
			}
		}
		// Consumes the three padding floats written by Write.
		reader.ReadSingle();
		reader.ReadSingle();
		reader.ReadSingle();
		mbUnityEntityNeedsUpdating = true;
	}

	public override void WriteNetworkUpdate(BinaryWriter writer)
	{
		writer.Write(mnExtendRange);
	}

	public override void ReadNetworkUpdate(BinaryReader reader)
	{
		mnExtendRange = Mathf.Clamp(reader.ReadInt32(), 0, mnMaxPossibleExtend);
		mbUnityEntityNeedsUpdating = true;
	}

	public override void UnitySuspended()
	{
	}

	/// <summary>
	/// The debounce counts down every frame so HandleFixedUpdate can restrict the start sound to
	/// once per second.
	/// </summary>
	public override void UnityUpdate()
	{
		mrStartAudioDebounce -= Time.deltaTime;
		// Binding waits until the wrapper and its GameObject list exist, then caches the lift
		// component, the audio sources and a property block.
		if (!mbLinkedToGO)
		{
			if (mWrapper == null)
			{
				return;
			}
			if (mWrapper.mGameObjectList == null)
			{
				return;
			}
			if (mWrapper.mGameObjectList[0].gameObject == null)
			{
				Debug.LogError("Lift missing game object #0 (GO)?");
			}
			mLiftEntity = mWrapper.mGameObjectList[0].gameObject.GetComponentInChildren<LiftEntityUnity>();
			mLiftEntity.mMachineEntity = this;
			mbUnityEntityNeedsUpdating = true;
			AudioTravelLoop = mWrapper.mGameObjectList[0].transform.Search("AudioTravelLoop").GetComponent<AudioSource>();
			mArriveAudio = mWrapper.mGameObjectList[0].transform.Search("AudioArrive").GetComponent<AudioSource>();
			mMPB = new MaterialPropertyBlock();
			mbLinkedToGO = true;
		}
		else
		{
			if (mbUnityEntityNeedsUpdating)
			{
				// Copying the range into mnTravelDist before UpdateSafeExtents makes the new range
				// cap mnSafeMaxExtend immediately.
				mbManuallyControlled = mbManualControlAttached;
				mnTravelDist = mnExtendRange;
				UpdateSafeExtents();
				mbUnityEntityNeedsUpdating = false;
			}
			mbManuallyControlled = mbManualControlAttached;
			// Moves gas from storage into the working supply in steps of 0.1 per frame while both
			// have room.
			if (mrStoredGas > 0.1f && mrCurrentGas <= mrMaxGas - 0.1f)
			{
				mrCurrentGas += 0.1f;
				mrStoredGas -= 0.1f;
			}
			mMPB.Clear();
			// Glow scales with the absolute speed, so a stopped lift has zero glow.
			mMPB.AddFloat("_GlowMult", Mathf.Abs(mrSpeed / 1f));
			mLiftEntity.GetComponent<Renderer>().SetPropertyBlock(mMPB);
			if (mDistanceToPlayer < 32f)
			{
				// Example: at speed 6 with max 12, the fraction is 0.5, the target pitch is 0.85
				// and the volume is min(0.5 × 2, 1) = 1.
				float speedFraction = Mathf.Abs(mrSpeed / mrMaxSpeed);
				float targetPitch = 0.35f + speedFraction;
				// Below 1% of max speed the loop fades out, then stops.
				if (speedFraction < 0.01f)
				{
					// Near standstill, pitch and volume shrink by 5% per frame, and the loop stops
					// once the pitch falls to 0.35.
					if (AudioTravelLoop.pitch <= 0.35f)
					{
						if (AudioTravelLoop.isPlaying)
						{
							AudioTravelLoop.Stop();
						}
					}
					else
					{
						AudioTravelLoop.pitch *= 0.95f;
						AudioTravelLoop.volume *= 0.95f;
					}
				}
				else
				{
					if (!AudioTravelLoop.isPlaying)
					{
						AudioTravelLoop.Play();
						AudioTravelLoop.pitch = targetPitch;
						AudioTravelLoop.volume = 0f;
					}
					// The pitch eases toward the target at a rate proportional to frame time
					// instead of jumping.
					AudioTravelLoop.pitch += (targetPitch - AudioTravelLoop.pitch) * Time.deltaTime;
					float volume = speedFraction * 2f;
					if (volume > 1f)
					{
						volume = 1f;
					}
					AudioTravelLoop.volume = volume;
				}
			}
			else if (AudioTravelLoop.isPlaying)
			{
				// Beyond 32 units the loop fades by 10% per frame and stops below volume 0.1.
				AudioTravelLoop.volume *= 0.9f;
				if (AudioTravelLoop.volume < 0.1f)
				{
					AudioTravelLoop.Stop();
				}
			}
		}
	}

	public override bool HasLongRangeGraphics()
	{
		return true;
	}

	public override void LowFrequencyUpdate()
	{
		// Without a HasPoweredCompressor call, the flag drops after 150 calls (150 × 0.2 = 30);
		// each flip requests an extents refresh through UnityUpdate.
		mrTimeSinceLastPoweredCompressorNotification += 0.2f;
		if (mrTimeSinceLastPoweredCompressorNotification > 30f && mbHasPoweredCompressor)
		{
			mbHasPoweredCompressor = false;
			mbUnityEntityNeedsUpdating = true;
		}
		else if (mrTimeSinceLastPoweredCompressorNotification <= 30f && !mbHasPoweredCompressor)
		{
			mbHasPoweredCompressor = true;
			mbUnityEntityNeedsUpdating = true;
		}
		bool clearanceChanged = false;
		bool playerNearby = false;
		LiftEntityUnity liftEntityUnity = mLiftEntity;
		// Requests a GameObject only when neither the Unity lift nor a wrapper exists.
		if (object.ReferenceEquals(liftEntityUnity, null) && mWrapper == null)
		{
			SpawnGameObject();
		}
		playerNearby = mbPlayerIsNearby;
		// A nearby player gets a full rescan of all 259 levels each call; otherwise one level is
		// scanned per call, so a full sweep takes 259 calls.
		int level = ((!playerNearby) ? mnRoundRobin : 0);
		int endLevel = ((!playerNearby) ? (mnRoundRobin + 1) : (mnMaxPossibleExtend + 1 + mnPlayerOcclusionSpace));
		while (level < endLevel)
		{
			for (int j = 0; j < 3; j++)
			{
				for (int k = 0; k < 3; k++)
				{
					long x = mnX + j - 1;
					long y = mnY + (long)level + 1;
					long z = mnZ + k - 1;
					Segment segment = AttemptGetSegment(x, y, z);
					// Cells in unloaded, ungenerated or destroyed segments keep their previous
					// value.
					if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
					{
						continue;
					}
					ushort cube = segment.GetCube(x, y, z);
					bool passable = CubeHelper.IsTypeConsideredPassable(cube);
					// The level flag is recomputed only when a cell flips, and clearanceChanged is
					// set only when the level flag itself flips, so unchanged shafts skip
					// UpdateSafeExtents.
					if (shaftClearance[j, level, k] != passable)
					{
						shaftClearance[j, level, k] = passable;
						bool levelClear = true;
						for (int l = 0; l < 3; l++)
						{
							for (int m = 0; m < 3; m++)
							{
								if (!shaftClearance[l, level, m])
								{
									levelClear = false;
								}
							}
						}
						if (levelClearance[level] != levelClear)
						{
							levelClearance[level] = levelClear;
							clearanceChanged = true;
						}
					}
				}
			}
			level++;
		}
		mnRoundRobin++;
		if (mnRoundRobin >= mnMaxPossibleExtend + 1 + mnPlayerOcclusionSpace)
		{
			mnRoundRobin = 0;
		}
		if (clearanceChanged)
		{
			UpdateSafeExtents();
		}
	}

	/// <summary>
	/// Finds the contiguous clear run around the platform's current level and derives the travel
	/// bounds from it.
	/// </summary>
	private void UpdateSafeExtents()
	{
		float currentExtend = mrCurrentExtend;
		// The start level is clamped to 0..mnMaxPossibleExtend - 1 so the walks stay inside the
		// arrays.
		int startLevel = Mathf.FloorToInt(currentExtend);
		if (startLevel < 0)
		{
			startLevel = 0;
		}
		if (startLevel > mnMaxPossibleExtend - 1)
		{
			startLevel = mnMaxPossibleExtend - 1;
		}
		int highestClear = startLevel;
		// Walking up, highestClear trails the last clear level by the headroom. Example: from 10
		// with levels 10..40 clear and 41 blocked, the result is 38. If the start level is
		// blocked, the value stays at the start level.
		for (int i = startLevel; i < mnMaxPossibleExtend + 1 + mnPlayerOcclusionSpace; i++)
		{
			if (!levelClearance[i])
			{
				break;
			}
			highestClear = i - mnPlayerOcclusionSpace;
		}
		// The result is then capped by the travel range, by the no-compressor limit, and on
		// clients by 64.
		if (highestClear > mnTravelDist)
		{
			mnSafeMaxExtend = mnTravelDist;
		}
		else
		{
			mnSafeMaxExtend = highestClear;
		}
		if (!mbHasPoweredCompressor && mnSafeMaxExtend > mnMaxExtendWithoutCompressor)
		{
			mnSafeMaxExtend = mnMaxExtendWithoutCompressor;
		}
		if (!WorldScript.mbIsServer && mnSafeMaxExtend > 64)
		{
			mnSafeMaxExtend = 64;
		}
		int lowestClear = startLevel;
		// Walks down to the lowest level in the contiguous clear run; a blocked start level leaves
		// the minimum at the start level.
		for (int level = startLevel; level >= 0; level--)
		{
			if (!levelClearance[level])
			{
				break;
			}
			lowestClear = level;
		}
		mnSafeMinExtend = lowestClear;
		LiftEntityUnity liftEntityUnity = mLiftEntity;
		if (!object.ReferenceEquals(liftEntityUnity, null))
		{
			liftEntityUnity.ExtentsUpdated();
		}
	}

	/// <summary>
	/// Each reference is unregistered only if it was registered, then reset to -1 so the next
	/// nearby frame registers it again.
	/// </summary>
	private void UnregisterColliders()
	{
		if (mnColliderRef >= 0)
		{
			WorldScript.instance.localPlayerInstance.UnregisterCollider(mnColliderRef);
		}
		mnColliderRef = -1;
		if (mnColliderPistonRef >= 0)
		{
			WorldScript.instance.localPlayerInstance.UnregisterCollider(mnColliderPistonRef);
		}
		mnColliderPistonRef = -1;
	}

	public void HandleLiftRemoved()
	{
		UnregisterColliders();
		if (mbControllingPlayer)
		{
			mbControllingPlayer = false;
		}
	}

	/// <summary>
	/// Does nothing until a Unity lift exists and the local player has spawned and is not
	/// abandoned.
	/// </summary>
	public void HandleFixedUpdate()
	{
		if (mLiftEntity == null)
		{
			return;
		}
		if (!GameState.PlayerSpawnedAndHadUpdates)
		{
			return;
		}
		if (WorldScript.instance.localPlayerInstance.mbAbandoned)
		{
			return;
		}
		// Moving empty toward the player uses acceleration 6 and top speed 32; otherwise it uses 2
		// and 12. An empty gas supply caps the speed at 3.
		float acceleration = ((meState != eLiftState.MovingToPlayer) ? mrRegularAcceleration : mrEmptyAcceleration);
		float topSpeed = ((meState != eLiftState.MovingToPlayer) ? mrMaxSpeed : mrMaxEmptySpeed);
		float currentMaxSpeed = topSpeed;
		if (mrCurrentGas <= 0f)
		{
			mrCurrentGas = 0f;
			currentMaxSpeed = mrMaxNoGasSpeed;
		}
		float y = WorldScript.instance.localPlayerInstance.mPosition.y;
		Vector3 mStartPos = mLiftEntity.mStartPos;
		// World height of the platform surface, used below for the on-lift test.
		float platformY = mStartPos.y + mrCurrentExtend + 0.5f;
		float previousSpeed = mrSpeed;
		bool arrived = false;
		if (mrPauseTimer > 0f)
		{
			mrPauseTimer -= Time.deltaTime;
			// When the pause ends at the safe min while transporting, the lift heads up to the
			// travel distance. At the safe max, unless it is moving to the player, it heads back
			// to 0.
			if (mrPauseTimer <= 0f)
			{
				mrPauseTimer = 0f;
				if (mrCurrentExtend == (float)mnSafeMinExtend && meState == eLiftState.TransportingPlayer)
				{
					meCurrentDirection = eLiftDirection.Upwards;
					SetDestination(mnTravelDist);
				}
				if (mrCurrentExtend == (float)mnSafeMaxExtend && meState != eLiftState.MovingToPlayer)
				{
					meCurrentDirection = eLiftDirection.Downwards;
					SetDestination(0f);
				}
			}
		}
		else
		{
			// Re-applies the remembered target as far as the current safe extents now allow, so a
			// widened shaft lets the lift continue.
			if (mrDesiredLiftDestination > mrLiftDestination)
			{
				mrLiftDestination = Mathf.Min(mnSafeMaxExtend, mrDesiredLiftDestination);
			}
			else if (mrDesiredLiftDestination < mrLiftDestination)
			{
				mrLiftDestination = Mathf.Max(mnSafeMinExtend, mrDesiredLiftDestination);
			}
			if (meState == eLiftState.MovingToPlayer)
			{
				// While called, the lift retargets the player's feet (y - base - 0.55) on every
				// tick.
				SetDestination(y - mStartPos.y - 0.55f);
			}
			if (meState == eLiftState.TransportingPlayer && mbManuallyControlled)
			{
				HandleManualLiftMovement(y, currentMaxSpeed);
			}
			else if (meState == eLiftState.TransportingPlayer || meState == eLiftState.MovingToPlayer)
			{
				// At the destination the lift brakes. Once speed is exactly zero (clamping below
				// makes it so) while transporting, it reverses toward the far end.
				if (mrLiftDestination == mrCurrentExtend)
				{
					if (mrSpeed > 0f)
					{
						mrSpeed -= Time.deltaTime * acceleration;
					}
					if (mrSpeed == 0f && meState == eLiftState.TransportingPlayer)
					{
						if (mrCurrentExtend < (float)mnSafeMaxExtend)
						{
							meCurrentDirection = eLiftDirection.Upwards;
							SetDestination(mnTravelDist);
						}
						else
						{
							meCurrentDirection = eLiftDirection.Downwards;
							SetDestination(0f);
						}
					}
				}
				else if (mrLiftDestination < mrCurrentExtend)
				{
					float distance = mrCurrentExtend - mrLiftDestination;
					// Moving against the needed direction first brakes to zero, then flips
					// direction, so the lift never reverses instantly.
					if (meCurrentDirection == eLiftDirection.Upwards)
					{
						mrSpeed -= Time.deltaTime * acceleration;
						if (mrSpeed <= 0f)
						{
							mrSpeed = 0f;
							meCurrentDirection = eLiftDirection.Downwards;
						}
					}
					else
					{
						// Braking starts when the remaining distance drops below 12 × speed / top
						// speed. The deceleration (0.3² - v²) / (2d) brings the speed to about 0.3
						// at the target. Example: v = 12 and d = 10 give about -7.2.
						if (distance < 12f * (mrSpeed / topSpeed) && distance > 0f)
						{
							float deceleration = (0.09f - Mathf.Pow(mrSpeed, 2f)) / (2f * distance);
							mrSpeed += Time.deltaTime * deceleration;
						}
						else if (mrSpeed < topSpeed)
						{
							mrSpeed += Time.deltaTime * acceleration;
						}
						// Snaps to the destination when the next step would overshoot, and pauses
						// only at the safe min unless the lift is moving to the player.
						if (mrCurrentExtend - mrSpeed * Time.deltaTime < mrLiftDestination)
						{
							mrSpeed = 0f;
							mrCurrentExtend = mrLiftDestination;
							arrived = true;
							if (mrCurrentExtend == (float)mnSafeMinExtend && meState != eLiftState.MovingToPlayer)
							{
								mrPauseTimer = mrMaxPauseTime;
							}
						}
					}
				}
				else if (mrLiftDestination > mrCurrentExtend)
				{
					float distance = mrLiftDestination - mrCurrentExtend;
					if (meCurrentDirection == eLiftDirection.Downwards)
					{
						mrSpeed -= Time.deltaTime * acceleration;
						if (mrSpeed <= 0f)
						{
							mrSpeed = 0f;
							meCurrentDirection = eLiftDirection.Upwards;
						}
					}
					else
					{
						// Gas is spent only while climbing, at one unit per second.
						mrCurrentGas -= Time.deltaTime * mrGasUsageRate;
						if (distance < 12f * (mrSpeed / topSpeed) && distance > 0f)
						{
							float deceleration = (0.09f - Mathf.Pow(mrSpeed, 2f)) / (2f * distance);
							mrSpeed += Time.deltaTime * deceleration;
						}
						else if (mrSpeed < currentMaxSpeed)
						{
							mrSpeed += Time.deltaTime * acceleration;
						}
						else
						{
							// Above the cap, for example when gas runs out at speed 12 and the cap
							// drops to 3, the lift slows by the acceleration but never below the
							// cap.
							mrSpeed -= Time.deltaTime * acceleration;
							if (mrSpeed < currentMaxSpeed)
							{
								mrSpeed = currentMaxSpeed;
							}
						}
						if (mrCurrentExtend + mrSpeed * Time.deltaTime > mrLiftDestination)
						{
							mrSpeed = 0f;
							mrCurrentExtend = mrLiftDestination;
							arrived = true;
							if (mrCurrentExtend == (float)mnSafeMaxExtend && meState != eLiftState.MovingToPlayer)
							{
								mrPauseTimer = mrMaxPauseTime;
							}
						}
					}
				}
			}
			// When idle, the lift coasts to a stop.
			if (meState == eLiftState.Idle && mrSpeed != 0f)
			{
				mrSpeed -= Time.deltaTime * acceleration;
			}
			if (mrSpeed < 0f)
			{
				mrSpeed = 0f;
			}
			// Position is integrated while moving, on the arrival frame, or on the Unity lift's
			// first run so it gets positioned.
			if (mrSpeed != 0f || arrived || (mLiftEntity != null && mLiftEntity.mbFirstRun))
			{
				if (meCurrentDirection == eLiftDirection.Upwards)
				{
					mrCurrentExtend += Time.deltaTime * mrSpeed;
				}
				else
				{
					mrCurrentExtend -= Time.deltaTime * mrSpeed;
				}
				// Extent is hard-clamped to 0..mnTravelDist; crossing a safe bound only zeroes the
				// speed and keeps the position.
				if (mrCurrentExtend > (float)mnTravelDist)
				{
					mrCurrentExtend = mnTravelDist;
					mrSpeed = 0f;
				}
				if (mrCurrentExtend > (float)mnSafeMaxExtend)
				{
					mrSpeed = 0f;
				}
				if (mrCurrentExtend < 0f)
				{
					mrCurrentExtend = 0f;
					mrSpeed = 0f;
				}
				if (mrCurrentExtend < (float)mnSafeMinExtend)
				{
					mrSpeed = 0f;
				}
				if (mLiftEntity != null)
				{
					mLiftEntity.UpdatePositions(mrCurrentExtend);
				}
				MarkDirtyDelayed();
			}
		}
		// Downward travel gives the collider a negative vertical velocity.
		float signedSpeed = mrSpeed;
		if (meCurrentDirection == eLiftDirection.Downwards)
		{
			signedSpeed = -1f * mrSpeed;
		}
		// The start sound plays when speed rises through 2, at most once per second.
		if (previousSpeed < 2f && mrSpeed >= 2f && mrStartAudioDebounce < 0f)
		{
			mLiftEntity.GetComponent<AudioSource>().Play();
			mrStartAudioDebounce = 1f;
		}
		// The arrival sound is armed by a speed above 4 and plays once the speed falls inside
		// ±1.5.
		if (mbStopSFXQueued && mrSpeed > -1.5f && mrSpeed < 1.5f)
		{
			mArriveAudio.Play();
			mbStopSFXQueued = false;
		}
		if (mrSpeed < -4f || mrSpeed > 4f)
		{
			mbStopSFXQueued = true;
		}
		// Passive regen is 0.025 per second, so refilling 24 units from empty takes 960 seconds.
		if (mrCurrentGas < mrMaxGas)
		{
			mrCurrentGas += mrBaseGasRegen * Time.deltaTime;
			MarkDirtyDelayed();
		}
		long baseX;
		long baseY;
		long baseZ;
		WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnityWithRoundingFix(mStartPos, out baseX, out baseY, out baseZ);
		// Splits the extent into a cube row and a fraction; for example, 10.75 gives the base row
		// + 10 and an offset of 0.75.
		long platformCubeY = baseY + (int)Mathf.Floor(mrCurrentExtend);
		float platformOffset = mrCurrentExtend - Mathf.Floor(mrCurrentExtend);
		// Colliders exist only while the player is nearby: a 3×1×3 platform centred on the base,
		// and a one-wide piston as tall as the extent.
		if (mbPlayerIsNearby)
		{
			if (mnColliderRef == -1)
			{
				mnColliderRef = WorldScript.instance.localPlayerInstance.RegisterCollider(baseX - 1, platformCubeY, baseZ - 1, 0f, platformOffset, 0f, 3f, 1f, 3f, 0f, mrSpeed, 0f);
			}
			else
			{
				WorldScript.instance.localPlayerInstance.UpdateCollider(mnColliderRef, baseX - 1, platformCubeY, baseZ - 1, 0f, platformOffset, 0f, 3f, 1f, 3f, 0f, signedSpeed, 0f);
			}
			if (mnColliderPistonRef == -1)
			{
				mnColliderPistonRef = WorldScript.instance.localPlayerInstance.RegisterCollider(baseX, baseY, baseZ, 0f, 0f, 0f, 1f, mrCurrentExtend, 1f, 0f, 0f, 0f);
			}
			else
			{
				WorldScript.instance.localPlayerInstance.UpdateCollider(mnColliderPistonRef, baseX, baseY, baseZ, 0f, 0f, 0f, 1f, mrCurrentExtend, 1f, 0f, 0f, 0f);
			}
		}
		else
		{
			UnregisterColliders();
		}
		bool onLift = false;
		// The player is on the lift when their feet are within [platformY - 0.5, platformY + 1)
		// and within 1.3 of the base column on x and z.
		if (y >= platformY - 0.5f && y < platformY + 1f)
		{
			float dx = WorldScript.instance.localPlayerInstance.mPosition.x - mStartPos.x;
			float dz = WorldScript.instance.localPlayerInstance.mPosition.z - mStartPos.z;
			if (dx > 0f - mrOnLiftDist && dx < mrOnLiftDist && dz > 0f - mrOnLiftDist && dz < mrOnLiftDist)
			{
				onLift = true;
				if (meState != eLiftState.TransportingPlayer)
				{
					meState = eLiftState.TransportingPlayer;
					// Boarding within 2 of the safe min sends the lift up and within 2 of the safe
					// max sends it down. Otherwise, looking above -0.1 goes up, below -0.3 goes
					// down, and anything in between keeps the current direction.
					if (mrCurrentExtend < (float)(mnSafeMinExtend + 2))
					{
						SetDestination(mnTravelDist);
					}
					else if (mrCurrentExtend > (float)(mnSafeMaxExtend - 2))
					{
						SetDestination(0f);
					}
					else
					{
						float lookY = WorldScript.instance.localPlayerInstance.mPlayer.mForward.y;
						if (!((double)lookY > -0.1))
						{
							if ((double)lookY < -0.3)
							{
								SetDestination(0f);
							}
							else if (meCurrentDirection == eLiftDirection.Upwards)
							{
								SetDestination(mnTravelDist);
							}
							else
							{
								SetDestination(0f);
							}
						}
						else
						{
							SetDestination(mnTravelDist);
						}
					}
				}
			}
		}
		if (!onLift)
		{
			bool calling = false;
			// A call needs the player inside the 8.05 box but outside the 1.3 on-lift box, and
			// between the base and the top of the travel range.
			if (y > mStartPos.y && y < mStartPos.y + (float)mnTravelDist + 1f)
			{
				float callDx = WorldScript.instance.localPlayerInstance.mPosition.x - mStartPos.x;
				float callDz = WorldScript.instance.localPlayerInstance.mPosition.z - mStartPos.z;
				if (callDx > 0f - mrCallLiftDist && callDx < mrCallLiftDist && callDz > 0f - mrCallLiftDist && callDz < mrCallLiftDist && (callDx < 0f - mrOnLiftDist || callDx > mrOnLiftDist || callDz < 0f - mrOnLiftDist || callDz > mrOnLiftDist))
				{
					meState = eLiftState.MovingToPlayer;
					SetDestination(y - mStartPos.y - 0.55f);
					calling = true;
				}
			}
			// The nearby box reaches 5 below the base, 8 above the top of travel and 5
			// horizontally; it gates the colliders and the full shaft rescans.
			if (y > mStartPos.y - mrNearbyBelow && y < mStartPos.y + (float)mnTravelDist + 1f + mrNearbyAbove)
			{
				float nearDx = WorldScript.instance.localPlayerInstance.mPosition.x - mStartPos.x;
				float nearDz = WorldScript.instance.localPlayerInstance.mPosition.z - mStartPos.z;
				if (nearDx > 0f - mrNearbyHorizontal && nearDx < mrNearbyHorizontal && nearDz > 0f - mrNearbyHorizontal && nearDz < mrNearbyHorizontal)
				{
					mbPlayerIsNearby = true;
				}
				else
				{
					mbPlayerIsNearby = false;
				}
			}
			else
			{
				mbPlayerIsNearby = false;
			}
			// A player who is neither on the lift nor calling it returns the lift to Idle.
			if (!calling && meState != eLiftState.Idle)
			{
				meState = eLiftState.Idle;
			}
		}
		else
		{
			mbPlayerIsNearby = true;
		}
		// The status text is shown only while transporting.
		if (meState == eLiftState.TransportingPlayer)
		{
			string infoText = "Extend : " + mrCurrentExtend.ToString("F0") + "/" + mnSafeMaxExtend.ToString("F0") + "\nPressure : " + mrCurrentGas.ToString("F2") + "psi\nCurrent Speed : " + mrSpeed.ToString("F2") + "mps";
			if (!mbHasPoweredCompressor)
			{
				infoText += "\nPowered compressor required beyond " + mnMaxExtendWithoutCompressor + "m";
			}
			if (mbManuallyControlled)
			{
				infoText += "\n(Home) Raise Lift.";
				infoText += "\n(End) Lower Lift.";
			}
			UIManager.instance.SetInfoText(infoText, 0.65f, false);
		}
	}

	/// <summary>
	/// Keeps the destination at the player's feet, then applies Home and End in that order, so
	/// holding both applies both adjustments in one tick.
	/// </summary>
	private void HandleManualLiftMovement(float lrPlayerFeetY, float currentMaxSpeed)
	{
		Vector3 mStartPos = mLiftEntity.mStartPos;
		SetDestination(lrPlayerFeetY - mStartPos.y - 0.55f);
		if (Input.GetKey(KeyCode.Home))
		{
			if (meCurrentDirection == eLiftDirection.Downwards)
			{
				mrSpeed -= Time.deltaTime * mrManualAcceleration;
				if (mrSpeed <= 0f)
				{
					mrSpeed = 0f;
					meCurrentDirection = eLiftDirection.Upwards;
				}
			}
			else
			{
				// Raising spends gas and is capped by currentMaxSpeed, which drops to 3 when
				// empty; lowering caps at mrMaxSpeed and uses no gas.
				mrCurrentGas -= Time.deltaTime * mrGasUsageRate;
				if (mrSpeed < currentMaxSpeed)
				{
					mrSpeed += Time.deltaTime * mrManualAcceleration;
				}
				else
				{
					mrSpeed -= Time.deltaTime * mrManualAcceleration;
					if (mrSpeed < currentMaxSpeed)
					{
						mrSpeed = currentMaxSpeed;
					}
				}
			}
		}
		if (!Input.GetKey(KeyCode.End))
		{
			return;
		}
		if (meCurrentDirection == eLiftDirection.Upwards)
		{
			mrSpeed -= Time.deltaTime * mrManualAcceleration;
			if (mrSpeed <= 0f)
			{
				mrSpeed = 0f;
				meCurrentDirection = eLiftDirection.Downwards;
			}
		}
		else if (mrSpeed < mrMaxSpeed)
		{
			mrSpeed += Time.deltaTime * mrManualAcceleration;
		}
	}

	/// <summary>
	/// Clamps first to 0..mnTravelDist, which is the value remembered as desired, and then to the
	/// safe extents. Example: with travel 120 and safe max 40, a request of 120 gives a destination
	/// of 40; if the safe max later becomes 80, HandleFixedUpdate raises the destination to 80.
	/// </summary>
	public void SetDestination(float liftDestination)
	{
		mrLiftDestination = liftDestination;
		if (mrLiftDestination < 0f)
		{
			mrLiftDestination = 0f;
		}
		if (mrLiftDestination > (float)mnTravelDist)
		{
			mrLiftDestination = mnTravelDist;
		}
		mrDesiredLiftDestination = mrLiftDestination;
		if (mrLiftDestination < (float)mnSafeMinExtend)
		{
			mrLiftDestination = mnSafeMinExtend;
		}
		if (mrLiftDestination > (float)mnSafeMaxExtend)
		{
			mrLiftDestination = mnSafeMaxExtend;
		}
	}

	/// <summary>
	/// Each call keeps mbHasPoweredCompressor true for the next 30 units of the LowFrequencyUpdate
	/// timer.
	/// </summary>
	public void HasPoweredCompressor()
	{
		mrTimeSinceLastPoweredCompressorNotification = 0f;
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	private enum eLiftDirection
	{
		Upwards,
		Downwards
	}

	private enum eLiftState
	{
		Idle,
		MovingToPlayer,
		TransportingPlayer
	}
}
