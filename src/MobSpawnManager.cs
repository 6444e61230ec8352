using System;
using System.IO;
using UnityEngine;

public class MobSpawnManager
{
	public const string TD_FILE = "Survival_TD.dat";

	public bool mbWonLastRound;

	private System.Random mRand;

	public static bool Initialised;

	public static int ActiveTDMobs;

	public static int ActiveTDHeavyMobs;

	public static int ActiveTDBosses;

	public static bool[] SurfaceQuadrantDestroyed;

	private string lPath;

	public bool mbBackupRequired;

	public float mrSaveDelay;

	private IFCFileHandler mTdFile;

	private float mrTimeUntilNextNuker = 360f;

	private long mnPreQueuedOrbitalX;

	private long mnPreQueuedOrbitalY;

	private long mnPreQueuedOrbitalZ;

	private int mnPreQueuedOrbitalSize;

	private int mnPreQueueDelay;

	public static int mnBombardmentCount;

	public static int mnBombardDelay;

	private static long mnBombardX;

	private static long mnBombardY;

	private static long mnBombardZ;

	private int mnUpdates;

	public static int mnSubWaveLevel;

	public static int mnSubWaveMobCount;

	public static int mnSubWaveMax;

	public static bool mbMobsAreSpawning;

	public static float mrSubWaveGap;

	public static bool mbAttackUnderway;

	public static int TotalWavesSeen;

	public static int TotalWavesLosses;

	public static int TotalKills;

	public static float MynockSpawnDebounce;

	public static int KillsThisAttack;

	public static float PowerUsedThisAttack;

	public static bool mbRequestNuker;

	public static float mrTimeSinceKill;

	private bool mbLoaded;

	private float mrSpawnAroundPlayerTime;

	private int[] maMobsToSpawnThisSubWave;

	public static bool mbSurfaceAttacksActive = true;

	public static int mnForceBombardment = -1;

	public static float mrTDCountDown = 1800f;

	public static bool mbBaseIsUnthreatening = true;

	public static int mnMobsSuccessfullySpawned;

	public static int mnMobsFailedToSpawn;

	public static float mrHealthScalar = 1f;

	public static float mrPreviousBaseThreat = 1f;

	public static float mrPeakBaseThreat = 1f;

	public static float mrSmoothedBaseThreat = 1f;

	public static float mrBonusThreat = 1f;

	public static int mnSpawnCentreX = -1;

	public static int mnSpawnCentreY;

	public static int mnSpawnCentreZ;

	public MobSpawnManager()
	{
		if (Initialised)
		{
			Debug.LogError("Error, MobSpawnManager already initialised!");
		}
		SurfaceQuadrantDestroyed = new bool[4];
		SurfaceQuadrantDestroyed[0] = false;
		SurfaceQuadrantDestroyed[1] = false;
		SurfaceQuadrantDestroyed[2] = false;
		SurfaceQuadrantDestroyed[3] = false;
		mRand = new System.Random();
		Initialised = true;
		maMobsToSpawnThisSubWave = new int[23];
		lPath = DiskWorld.GetCurrentWorldDir();
		// Same file name as TD_FILE; Save writes here, with ".temp", ".crc" and ".crc.temp"
		// siblings next to it.
		lPath = lPath + Path.DirectorySeparatorChar + "Survival_TD.dat";
		mnSubWaveLevel = 0;
	}

	private bool SaveTdFile(BinaryWriter writer)
	{
		Debug.Log("Saving TD state; " + mrTDCountDown + " until next attack");
		writer.Write(mrTDCountDown);
		writer.Write(mnSubWaveMax);
		int num = 0;
		writer.Write(TotalWavesSeen);
		writer.Write(TotalWavesLosses);
		writer.Write(TotalKills);
		writer.Write(SurfaceQuadrantDestroyed[0]);
		writer.Write(SurfaceQuadrantDestroyed[1]);
		writer.Write(SurfaceQuadrantDestroyed[2]);
		writer.Write(SurfaceQuadrantDestroyed[3]);
		writer.Write(num);
		writer.Write(num);
		writer.Write(num);
		writer.Write(num);
		return true;
	}

	public void Save()
	{
		if (WorldScript.meGameMode == eGameMode.eCreative)
		{
			return;
		}
		if (lPath == null)
		{
			Debug.LogWarning("Can't save MSM because DW.GCWD is null!");
			return;
		}
		string text = lPath + ".temp";
		string path = lPath + ".crc";
		string contents = lPath + ".crc.temp";
		try
		{
			using (FileStream fileStream = new FileStream(text, FileMode.Create, FileAccess.Write))
			{
				using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
				{
					SaveTdFile(binaryWriter);
					// The stream is rewound so the CRC covers the bytes just written. BinaryWriter
					// may still buffer data at this point, so the checksum only covers what has
					// already reached the FileStream.
					fileStream.Position = 0L;
					string contents2 = DiskUtils.CalculateCrc32(fileStream);
					File.WriteAllText(contents, contents2);
					binaryWriter.Close();
				}
			}
			// The new data and CRC are first written to .temp files and then moved over the old
			// ones. A failure before the moves leaves the previous save in place.
			if (File.Exists(lPath))
			{
				File.Delete(lPath);
			}
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			File.Move(text, lPath);
			File.Move(contents, path);
			mbBackupRequired = true;
			mrSaveDelay = 60f;
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to save TD state to disk. Reason: " + ex.Message);
		}
	}

	private FCFileLoadAttemptResult LoadTdFile(BinaryReader reader, bool isBackup)
	{
		// Field order must match SaveTdFile exactly: countdown, sub-wave max, waves seen, losses,
		// kills, four quadrant flags. The four trailing ints that SaveTdFile writes are never read
		// back here.
		mrTDCountDown = reader.ReadSingle();
		// A loaded countdown below 90 seconds is raised to 90, so a world saved just before an
		// attack always gets a short grace period after loading.
		if (mrTDCountDown < 90f)
		{
			mrTDCountDown = 90f;
		}
		Debug.Log("Reading state; " + mrTDCountDown + " until next attack");
		mnSubWaveMax = reader.ReadInt32();
		TotalWavesSeen = reader.ReadInt32();
		TotalWavesLosses = reader.ReadInt32();
		TotalKills = reader.ReadInt32();
		SurfaceQuadrantDestroyed[0] = reader.ReadBoolean();
		SurfaceQuadrantDestroyed[1] = reader.ReadBoolean();
		SurfaceQuadrantDestroyed[2] = reader.ReadBoolean();
		SurfaceQuadrantDestroyed[3] = reader.ReadBoolean();
		// Surface attacks stay active while at least one of the four quadrants is intact. If all
		// four are destroyed, StartTDWave never starts another wave.
		bool flag = false;
		for (int i = 0; i < 4; i++)
		{
			if (!SurfaceQuadrantDestroyed[i])
			{
				flag = true;
			}
		}
		mbSurfaceAttacksActive = flag;
		// A loaded world is treated as having won its last round, so the next attack picks a fresh
		// spawn centre and does not divide its starting threat by 5.
		mbWonLastRound = true;
		return FCFileLoadAttemptResult.Successful;
	}

	public static void RequestOrbitalStrike(long lx, long ly, long lz)
	{
		// A second request replaces the running bombardment: its count and centre are reset, and
		// only an error is logged.
		if (mnForceBombardment != -1)
		{
			Debug.LogError("error, we already have a bombardment going on!");
		}
		mnForceBombardment = GetQuadrantIndexForPos(lx, lz);
		GameManager.DoLocalChat("Orbital Bombardment requested at Quadrant " + mnForceBombardment);
		mnBombardmentCount = 0;
		mnBombardDelay = 5;
		mnBombardX = lx;
		mnBombardY = ly;
		mnBombardZ = lz;
	}

	/// <summary>
	/// Returns 0..3 and is used directly to index SurfaceQuadrantDestroyed.
	/// </summary>
	private static int GetQuadrantIndexForPos(long lx, long lz)
	{
		// The world origin sits at this large offset. Subtracting it gives a signed offset from
		// the centre, which is truncated to int.
		int num = (int)(lx - WorldScript.mDefaultOffset);
		int num2 = (int)(lz - WorldScript.mDefaultOffset);
		// A zero offset counts as positive, so a position exactly on an axis still lands in one
		// quadrant.
		if (num == 0)
		{
			num = 1;
		}
		if (num2 == 0)
		{
			num2 = 1;
		}
		// Quadrant index: bit 0 is set for positive X, bit 1 for positive Z. Examples: (-5,-5)
		// gives 0, (+5,-5) gives 1, (-5,+5) gives 2, (+5,+5) gives 3.
		int num3 = 0;
		if (num > 0)
		{
			num3++;
		}
		if (num2 > 0)
		{
			num3 += 2;
		}
		return num3;
	}

	private void UpdateBombardment()
	{
		if (mnForceBombardment == -1)
		{
			return;
		}
		// The quadrant is marked destroyed on the first update of a bombardment and a save is
		// requested at once, before any explosion has happened.
		if (!SurfaceQuadrantDestroyed[mnForceBombardment])
		{
			SurfaceQuadrantDestroyed[mnForceBombardment] = true;
			GameManager.DoLocalChat("Quadrant " + mnForceBombardment + " has been cleared!");
			RequestSave();
			bool flag = false;
			for (int i = 0; i < 4; i++)
			{
				if (!SurfaceQuadrantDestroyed[i])
				{
					flag = true;
				}
			}
			mbSurfaceAttacksActive = flag;
		}
		// Each explosion is queued one step in advance. The charge effect plays now, and the blast
		// fires after the queued delay counts down to zero.
		if (mnPreQueueDelay > 0)
		{
			mnPreQueueDelay--;
			if (mnPreQueueDelay <= 0)
			{
				SurvivalParticleManager.TriggerOrbitalExplodeGraphics(mnPreQueuedOrbitalX, mnPreQueuedOrbitalY, mnPreQueuedOrbitalZ, mnPreQueuedOrbitalSize);
				WorldScript.instance.Explode(mnPreQueuedOrbitalX, mnPreQueuedOrbitalY, mnPreQueuedOrbitalZ, mnPreQueuedOrbitalSize);
			}
		}
		if (mnBombardDelay > 0)
		{
			mnBombardDelay--;
			return;
		}
		// The gap between strikes grows as the strike count rises. Random.Next's upper bound is
		// exclusive, so at count 0..15 the delay is always 1, and at count 32 it is 1 or 2.
		mnBombardDelay = mRand.Next(1, mnBombardmentCount / 16 + 1);
		mnBombardmentCount++;
		// The bombardment ends after 48 strikes. The strike that reaches that count is still
		// queued below, and the one already pending still fires.
		if (mnBombardmentCount > 48)
		{
			mnForceBombardment = -1;
		}
		long num = mnBombardX;
		long num2 = mnBombardY;
		long num3 = mnBombardZ;
		// Later strikes sink lower, scatter wider and grow bigger. At count 20 a strike is 5 below
		// the centre, within ±10 on X and Z, with size 10.
		num2 -= mnBombardmentCount / 4;
		num += mRand.Next(-(mnBombardmentCount / 2), mnBombardmentCount / 2);
		num3 += mRand.Next(-(mnBombardmentCount / 2), mnBombardmentCount / 2);
		mnPreQueuedOrbitalX = num;
		mnPreQueuedOrbitalY = num2;
		mnPreQueuedOrbitalZ = num3;
		mnPreQueuedOrbitalSize = mnBombardmentCount / 2;
		mnPreQueueDelay = mnBombardDelay;
		SurvivalParticleManager.TriggerOrbitalChargeGraphics(mnPreQueuedOrbitalX, mnPreQueuedOrbitalY, mnPreQueuedOrbitalZ);
	}

	public static void AddKill()
	{
		mrTimeSinceKill = 0f;
		KillsThisAttack++;
		TotalKills++;
	}

	/// <summary>
	/// Counts active mobs of lType that share a quadrant with the signed offset (lnX, lnZ). Zero
	/// offsets are treated as positive.
	/// </summary>
	private int GetCountForQuadrant(int lnX, int lnZ, MobType lType)
	{
		if (lnX == 0)
		{
			lnX = 1;
		}
		if (lnZ == 0)
		{
			lnZ = 1;
		}
		int num = 0;
		for (int i = 0; i < MobManager.instance.mActiveMobs.Count; i++)
		{
			MobEntity mobEntity = MobManager.instance.mActiveMobs[i];
			if (mobEntity != null && mobEntity.mType == lType)
			{
				// Mob position minus origin, as the caller's position minus origin.
				int num2 = (int)(mobEntity.mnX - WorldScript.mDefaultOffset);
				int num3 = (int)(mobEntity.mnZ - WorldScript.mDefaultOffset);
				bool flag = num2 < 0 == lnX < 0;
				bool flag2 = num3 < 0 == lnZ < 0;
				if (flag && flag2)
				{
					num++;
				}
			}
		}
		return num;
	}

	/// <summary>
	/// For each quadrant that is not destroyed, scans down a column 272 blocks from the origin on X
	/// and Z and places block 651 at the first solid cube. This happens when that cube is type 68
	/// or the world has been played for more than an hour.
	/// </summary>
	private void UpdateQuadrants()
	{
		for (int i = 0; i < 4; i++)
		{
			if (SurfaceQuadrantDestroyed[i])
			{
				continue;
			}
			int num = 0;
			int num2 = 0;
			if (i == 0)
			{
				num = -272;
			}
			if (i == 0)
			{
				num2 = -272;
			}
			if (i == 1)
			{
				num = -272;
			}
			if (i == 1)
			{
				num2 = 272;
			}
			if (i == 2)
			{
				num = 272;
			}
			if (i == 2)
			{
				num2 = -272;
			}
			if (i == 3)
			{
				num = 272;
			}
			if (i == 3)
			{
				num2 = 272;
			}
			long lx = (long)num + WorldScript.mDefaultOffset;
			long ly = 4611686017890517056L;
			long lz = (long)num2 + WorldScript.mDefaultOffset;
			for (int j = -64; j < 128; j++)
			{
				ly = WorldScript.mDefaultOffset - j;
				Segment segment = WorldScript.instance.GetSegment(lx, ly, lz);
				// An unloaded segment stops the whole scan for this update and records the column
				// position in the minecart fields.
				if (segment == null)
				{
					CentralPowerHub.mnMinecartX = lx;
					CentralPowerHub.mnMinecartY = ly;
					CentralPowerHub.mnMinecartZ = lz;
					return;
				}
				if (!segment.IsSegmentInAGoodState())
				{
					return;
				}
				if (segment.mbIsEmpty)
				{
					continue;
				}
				// The modulo by 16 gives the cube's coordinate inside its 16-cube segment. This
				// relies on the world offset being a multiple of 16.
				ushort cubeNoChecking = segment.GetCubeNoChecking((int)(lx % 16), (int)(ly % 16), (int)(lz % 16));
				if (cubeNoChecking == 0 || CubeHelper.IsTypeConsideredPassable(cubeNoChecking))
				{
					continue;
				}
				if (cubeNoChecking == 651)
				{
					// Setting j beyond the loop bound and breaking ends this column, and the scan
					// moves on to the next quadrant.
					j = 999;
					break;
				}
				if (cubeNoChecking == 68 || WorldScript.instance.mWorldData.mrWorldTimePlayed > 3600f)
				{
					WorldScript.instance.BuildFromEntity(segment, lx, ly, lz, 651, TerrainData.GetDefaultValue(651));
					j = 999;
					break;
				}
			}
		}
	}

	public void Update()
	{
		mrTimeSinceKill += MobUpdateThread.mrPreviousUpdateTimeStep;
		MynockSpawnDebounce -= MobUpdateThread.mrPreviousUpdateTimeStep;
		if (WorldScript.meGameMode == eGameMode.eCreative)
		{
			return;
		}
		// Bombardment and quadrant upkeep run after the creative check and before the tutorial
		// check, so they run in every mode but creative.
		UpdateBombardment();
		UpdateQuadrants();
		if (!PersistentSettings.mbHeadlessServer && SurvivalPlayerScript.meTutorialState != SurvivalPlayerScript.eTutorialState.NowFuckOff)
		{
			return;
		}
		mnUpdates++;
		if (!GameState.GameStarted || !WorldScript.mbHasPlayer || !LocalPlayerScript.mbSpawned || !WorldScript.mbIsServer)
		{
			return;
		}
		// These are per-type caps for roaming spawns. Ooze is capped at 15, or 30 on a headless
		// server; camo is capped at 15. Hard difficulty raises both caps to 100.
		int num = 15;
		if (PersistentSettings.mbHeadlessServer)
		{
			num = 30;
		}
		int num2 = 15;
		if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Hard)
		{
			num = 100;
		}
		if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Hard)
		{
			num2 = 100;
		}
		int num3 = 15;
		// Roaming spawns are attempted at most once every 5 seconds, with one of each type at most
		// per attempt.
		mrSpawnAroundPlayerTime -= MobUpdateThread.mrPreviousUpdateTimeStep;
		if (mrSpawnAroundPlayerTime < 0f)
		{
			if (MobManager.maActiveMobCount[2] < num2)
			{
				SpawnMobAroundPlayer(MobType.CamoBot);
			}
			if (MobManager.maActiveMobCount[4] < num)
			{
				SpawnMobAroundPlayer(MobType.OozeBlob);
			}
			if (MobManager.maActiveMobCount[20] < num3)
			{
				SpawnMobAroundPlayer(MobType.WormBoss);
			}
			if (MobManager.maActiveMobCount[21] < num3)
			{
				SpawnMobAroundPlayer(MobType.WormBossLava);
			}
			mrSpawnAroundPlayerTime = 5f;
		}
		UpdateTowerDefence();
		if (!mbMobsAreSpawning)
		{
			if (CentralPowerHub.mnCPH_X == 0L)
			{
				return;
			}
			// Tunnelling attackers spawn only between waves, and only once the central hub
			// position is known.
			mrTimeUntilNextNuker -= MobUpdateThread.mrPreviousUpdateTimeStep;
			if (mrTimeUntilNextNuker <= 0f)
			{
				mrTimeUntilNextNuker = 1f;
				long num5 = mRand.Next(-16, 16);
				long num6 = mRand.Next(-12, -8);
				long num7 = mRand.Next(-16, 16);
				// Offsets from -16..15 are pushed outward by 272, so the spawn lands 256 to 288
				// blocks from the hub on each axis and never right beside it.
				if (num5 <= 0)
				{
					num5 -= 272;
				}
				if (num5 > 0)
				{
					num5 += 272;
				}
				if (num7 <= 0)
				{
					num7 -= 272;
				}
				if (num7 > 0)
				{
					num7 += 272;
				}
				num5 += CentralPowerHub.mnCPH_X;
				num6 += CentralPowerHub.mnCPH_Y;
				num7 += CentralPowerHub.mnCPH_Z;
				int quadrantIndexForPos = GetQuadrantIndexForPos(num5, num7);
				if (SurfaceQuadrantDestroyed[quadrantIndexForPos])
				{
					mrTimeUntilNextNuker = 5f;
				}
				else
				{
					Segment segment = WorldScript.instance.GetSegment(num5, num6, num7);
					if (segment == null)
					{
						// When the target segment is unloaded or not ready, the spawn is retried
						// after 1 second.
						mrTimeUntilNextNuker = 1f;
						CentralPowerHub.mnMinecartX = num5;
						CentralPowerHub.mnMinecartY = num6;
						CentralPowerHub.mnMinecartZ = num7;
						return;
					}
					if (!segment.mbInitialGenerationComplete || segment.mbDestroyed)
					{
						mrTimeUntilNextNuker = 1f;
						return;
					}
					MobEntity mobEntity = MobManager.instance.SpawnMob(MobType.TD_TunnelNuker, segment, num5, num6, num7, Vector3.zero, Vector3.zero);
					// After a successful spawn, the next tunnelling attacker comes 60 to 359
					// seconds later.
					mrTimeUntilNextNuker = mRand.Next(60, 360);
				}
			}
		}
		if (MobUpdateThread.mrPreviousUpdateTimeStep > 1f)
		{
			Debug.LogWarning("Error, MobUpdate took " + MobUpdateThread.mrPreviousUpdateTimeStep + " seconds!");
		}
	}

	private void UpdateTowerDefence()
	{
		// Mob type indices 7 and 8 count as ordinary attackers, 9 as heavy and 10 as bosses. An
		// attack is over only when all three counts reach zero.
		int num = 0 + MobManager.maActiveMobCount[8];
		num += MobManager.maActiveMobCount[7];
		ActiveTDMobs = num;
		ActiveTDHeavyMobs = MobManager.maActiveMobCount[9];
		ActiveTDBosses = MobManager.maActiveMobCount[10];
		if (CentralPowerHub.Destroyed)
		{
			mbWonLastRound = false;
		}
		// No wave logic runs until the saved state has finished loading, so a fresh countdown
		// cannot overwrite values loaded from disk.
		if (!mbLoaded)
		{
			if (mTdFile == null)
			{
				string currentWorldDir = DiskWorld.GetCurrentWorldDir();
				if (currentWorldDir != null)
				{
					currentWorldDir = currentWorldDir + Path.DirectorySeparatorChar + "Survival_TD.dat";
					mTdFile = WorldScript.instance.mDiskThread.RegisterManagedFile(SaveTdFile, LoadTdFile, currentWorldDir);
					mTdFile.RequestLoad();
					return;
				}
			}
			else
			{
				// A default load status means the load is still pending, so the check is repeated
				// on the next update.
				if (mTdFile.LoadStatus == default(FCFileLoadStatus))
				{
					return;
				}
				mTdFile.MarkReady();
				mbLoaded = true;
			}
		}
		if (mbAttackUnderway && !mbMobsAreSpawning)
		{
			if (CentralPowerHub.Destroyed)
			{
				mbAttackUnderway = false;
			}
			if (ActiveTDMobs == 0 && ActiveTDHeavyMobs == 0 && ActiveTDBosses == 0)
			{
				mbAttackUnderway = false;
			}
		}
		if (mbMobsAreSpawning)
		{
			if (CentralPowerHub.Destroyed)
			{
				TotalWavesLosses++;
				Debug.LogWarning("CPH was destroyed for the " + TotalWavesLosses + " time! PLAYER LOSES!");
				CalcNextTDTime();
				mnSubWaveLevel = 0;
				mnSubWaveMobCount = 0;
				mbMobsAreSpawning = false;
				mbWonLastRound = false;
				RequestSave();
				return;
			}
			if (mbRequestNuker)
			{
				mbRequestNuker = false;
				maMobsToSpawnThisSubWave[18] = 8;
			}
			if (mrSubWaveGap > 0f)
			{
				mrSubWaveGap -= MobUpdateThread.mrPreviousUpdateTimeStep;
				return;
			}
			// Spawns 1/25 of the remaining count each update, with at least one. For example, 60
			// remaining gives 2 spawns per update.
			int num2 = mnSubWaveMobCount / 25;
			if (mnSubWaveMobCount > 0)
			{
				if (num2 == 0)
				{
					num2 = 1;
				}
				for (int i = 0; i < num2; i++)
				{
					SpawnMobAndDecrementCount();
				}
			}
			return;
		}
		bool flag = false;
		float baseThreat = GetBaseThreat();
		float num3 = baseThreat - mrSmoothedBaseThreat;
		// The smoothed threat moves 1/512 of the way toward the current threat each update. The
		// countdown only runs while this smoothed value is at least 1.
		mrSmoothedBaseThreat += num3 / 512f;
		if (mrSmoothedBaseThreat >= 1f)
		{
			flag = true;
		}
		if (CentralPowerHub.Destroyed)
		{
			flag = false;
		}
		if (flag)
		{
			mbBaseIsUnthreatening = false;
			mrTDCountDown -= MobUpdateThread.mrPreviousUpdateTimeStep;
		}
		else
		{
			mbBaseIsUnthreatening = true;
		}
		if (mrTDCountDown < 0f)
		{
			StartTDWave();
		}
	}

	public void RequestSave()
	{
		if (mTdFile != null)
		{
			mTdFile.MarkDirty();
		}
	}

	private void SpawnMobAndDecrementCount()
	{
		// Starts at a random type index and takes the first type with spawns remaining, wrapping
		// round to the start of the array.
		int num = mRand.Next(maMobsToSpawnThisSubWave.Length);
		for (int j = num; j < num + maMobsToSpawnThisSubWave.Length; j++)
		{
			int i = j % maMobsToSpawnThisSubWave.Length;
			if (maMobsToSpawnThisSubWave[i] > 0)
			{
				SpawnTowerDefenceMob((MobType)i);
				maMobsToSpawnThisSubWave[i]--;
				mnSubWaveMobCount--;
				break;
			}
		}
		if (mnSubWaveMobCount <= 0)
		{
			MoveToNextSubWave();
		}
	}

	public static int GetMobCount(float lrThreat)
	{
		// With threat 10 this gives 44 mobs, or 8 on Normal through integer division, plus 5 for
		// each agitator.
		int num = ((int)lrThreat + 1) * 4;
		if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Normal)
		{
			num /= 5;
		}
		int num2 = SegmentUpdater.mnNumWaspAgitators * 5;
		return num + num2;
	}

	private void ConfigureSubWaveMakeup()
	{
		for (int i = 0; i < maMobsToSpawnThisSubWave.Length; i++)
		{
			maMobsToSpawnThisSubWave[i] = 0;
		}
		// Here the count is a budget, not a number of mobs. AddMobToSpawnWave charges more of it
		// for stronger types, and the real total is recounted from the array below.
		mnSubWaveMobCount = (mnSubWaveLevel + 1) * 4;
		if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Normal)
		{
			mnSubWaveMobCount /= 5;
		}
		int num = SegmentUpdater.mnNumWaspAgitators * 5;
		Debug.Log("Wave " + mnSubWaveLevel + " will have " + num + " extra mobs!");
		mnSubWaveMobCount += num;
		for (int j = 0; j < mnSubWaveMobCount; j++)
		{
			AddMobToSpawnWave();
		}
		// Every sub-wave has at least 5 of type 8 and exactly 8 of type 18, however the budget was
		// spent.
		if (maMobsToSpawnThisSubWave[8] < 5)
		{
			maMobsToSpawnThisSubWave[8] = 5;
		}
		maMobsToSpawnThisSubWave[18] = 8;
		mnSubWaveMobCount = 0;
		for (int k = 0; k < maMobsToSpawnThisSubWave.Length; k++)
		{
			mnSubWaveMobCount += maMobsToSpawnThisSubWave[k];
			if (maMobsToSpawnThisSubWave[k] > 0)
			{
				Debug.Log("Wave " + mnSubWaveLevel + " will have " + maMobsToSpawnThisSubWave[k] + " " + (MobType)k);
			}
		}
		Debug.Log("TD configured wave " + mnSubWaveLevel + " and decided to spawn " + mnSubWaveMobCount + " mobs");
	}

	public static float GetHeavyChance(float lrThreat)
	{
		int num = (int)lrThreat;
		// A roll above 125 out of (75 + 3·threat) becomes heavy. For example, threat 50 gives
		// 100/225, which is about 0.44. Below threat 17 the chance is 0.
		int num2 = 75 + num * 3;
		int num3 = 125;
		if (num2 < num3)
		{
			return 0f;
		}
		int num4 = num2 - num3;
		return (float)num4 / (float)num2;
	}

	public static float GetBossChance(float lrThreat)
	{
		int num = (int)lrThreat;
		int num2 = 75 + num * 3;
		int num3 = 250;
		if (num2 < num3)
		{
			return 0f;
		}
		int num4 = num2 - num3;
		return (float)num4 / (float)num2;
	}

	private void AddMobToSpawnWave()
	{
		MobType mobType = MobType.TD_Wasp_Fast;
		int num = 75;
		num += mnSubWaveLevel * 3;
		// A roll above 75 becomes normal, above 125 heavy, and above 250 boss. A stronger type
		// spends extra budget: 1, 6 and 35 in total. When a type is at its cap (50 heavies or 10
		// bosses), the budget is refunded and nothing is added.
		int num2 = mRand.Next(0, num);
		if (num2 > 75)
		{
			mobType = MobType.TD_Wasp;
			mnSubWaveMobCount--;
		}
		if (num2 > 125)
		{
			if (maMobsToSpawnThisSubWave[9] >= 50)
			{
				mnSubWaveMobCount++;
				return;
			}
			mobType = MobType.TD_Wasp_Heavy;
			mnSubWaveMobCount -= 5;
		}
		if (num2 > 250)
		{
			if (maMobsToSpawnThisSubWave[10] >= 10)
			{
				mnSubWaveMobCount++;
				return;
			}
			mobType = MobType.TD_Wasp_Boss;
			mnSubWaveMobCount -= 29;
		}
		maMobsToSpawnThisSubWave[(int)mobType]++;
	}

	private void MoveToNextSubWave()
	{
		mnSubWaveLevel++;
		mrSubWaveGap = 90f;
		TotalWavesSeen++;
		// The gap between sub-waves is 90 seconds minus smoothed threat divided by 3.5, with a
		// minimum of 5. For example, threat 70 gives a 70-second gap.
		mrSubWaveGap -= mrSmoothedBaseThreat / 3.5f;
		if (mrSubWaveGap < 5f)
		{
			mrSubWaveGap = 5f;
		}
		ConfigureSubWaveMakeup();
		// The next makeup is configured before checking for the end of the attack, so the final
		// sub-wave's contents are computed but never spawned.
		if (mnSubWaveLevel >= mnSubWaveMax)
		{
			mbMobsAreSpawning = false;
			if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Normal && mnSubWaveMax > 60)
			{
				mnSubWaveMax = 60;
			}
			CalcNextTDTime();
			RequestSave();
			Debug.LogWarning("TD finishing attack as it's run out, delaying " + mrTDCountDown.ToString("F2"));
		}
		else
		{
			Debug.LogWarning("TD finished spawning SubWave " + (mnSubWaveLevel - 1) + " and now delaying " + mrSubWaveGap.ToString("F0") + "s - next wave will have " + mnSubWaveMobCount + "RBE");
		}
	}

	public static float GetBaseThreat()
	{
		float num = GameManager.mnBarsLastMin / 20f;
		if (num == 0f)
		{
			num = GameManager.mnBarsThisMin / 20f;
		}
		float num2 = GameManager.mrPowerLastMin / 1875f;
		if (num2 == 0f)
		{
			num2 = GameManager.mrPowerThisMin / 1875f;
		}
		float num3 = (float)GameManager.mnOresLastMin / 275f;
		if (num3 == 0f)
		{
			num3 = (float)GameManager.mnOresThisMin / 275f;
		}
		num += num2;
		num += num3;
		// A full orbital transmitter alone sets the threat to at least 200, which is also the cap
		// before agitators.
		float num4 = OrbitalEnergyTransmitter.mrGlobalPower / OrbitalEnergyTransmitter.mrMaxPower;
		num4 *= 200f;
		if (num < num4)
		{
			num = num4;
		}
		if (num > 200f)
		{
			Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eFlySwatter);
			num = 200f;
		}
		// Each agitator adds 10% of the capped threat. Each calmer subtracts 0.5, and the result
		// never drops below 0.
		mrBonusThreat = num * ((float)SegmentUpdater.mnNumWaspAgitators * 0.1f);
		num += mrBonusThreat;
		float num5 = (float)SegmentUpdater.mnNumWaspCalmers * 0.5f;
		num -= num5;
		if (num < 0f)
		{
			num = 0f;
		}
		mrPreviousBaseThreat = num;
		if (mrSmoothedBaseThreat > mrPeakBaseThreat)
		{
			mrPeakBaseThreat = mrSmoothedBaseThreat;
		}
		// When the smoothed threat is near zero, or any last-minute production stat is zero, it
		// moves 1/64 toward the current threat, once for each condition that holds.
		if (mrSmoothedBaseThreat < 0.15f)
		{
			LerpSmoothedThreatRapidly(num);
		}
		if (GameManager.mnBarsLastMin == 0)
		{
			LerpSmoothedThreatRapidly(num);
		}
		if (GameManager.mrPowerLastMin == 0f)
		{
			LerpSmoothedThreatRapidly(num);
		}
		if (GameManager.mnOresLastMin == 0)
		{
			LerpSmoothedThreatRapidly(num);
		}
		return num;
	}

	private static void LerpSmoothedThreatRapidly(float lrThreat)
	{
		float num = lrThreat - mrSmoothedBaseThreat;
		mrSmoothedBaseThreat += num / 64f;
	}

	private void CalcNextTDTime()
	{
		// Starts at an hour and is reduced by production, with a minimum of 600 seconds. After a
		// win it is quartered, so 150 to 900 seconds. After a loss it is doubled and capped at
		// 3600.
		mrTDCountDown = 3600f;
		mrTDCountDown -= GameManager.mrPowerLastMin / 50f;
		mrTDCountDown -= (float)(GameManager.mnBarsLastMin * 8);
		mrTDCountDown -= (float)GameManager.mnOresLastMin / 50f;
		if (mrTDCountDown < 600f)
		{
			mrTDCountDown = 600f;
		}
		if (CentralPowerHub.Destroyed)
		{
			mrTDCountDown *= 2f;
		}
		else
		{
			mrTDCountDown /= 4f;
		}
		if (mrTDCountDown > 3600f)
		{
			mrTDCountDown = 3600f;
		}
		Debug.Log("Calculated TD gap time of " + mrTDCountDown + " seconds");
	}

	private void RandomiseSpawn()
	{
		// Spawn centre offsets lie 256 to 288 blocks from the hub on X and Z, and 9 to 12 blocks
		// below it.
		mnSpawnCentreX = mRand.Next(-16, 16);
		mnSpawnCentreY = mRand.Next(-12, -8);
		mnSpawnCentreZ = mRand.Next(-16, 16);
		if (mnSpawnCentreX <= 0)
		{
			mnSpawnCentreX -= 272;
		}
		if (mnSpawnCentreX > 0)
		{
			mnSpawnCentreX += 272;
		}
		if (mnSpawnCentreZ <= 0)
		{
			mnSpawnCentreZ -= 272;
		}
		if (mnSpawnCentreZ > 0)
		{
			mnSpawnCentreZ += 272;
		}
		CentralPowerHub.mnMinecartX = CentralPowerHub.mnCPH_X + mnSpawnCentreX;
		CentralPowerHub.mnMinecartY = CentralPowerHub.mnCPH_Y + mnSpawnCentreY;
		CentralPowerHub.mnMinecartZ = CentralPowerHub.mnCPH_Z + mnSpawnCentreZ;
	}

	private void StartTDWave()
	{
		if (!mbSurfaceAttacksActive)
		{
			return;
		}
		if (CentralPowerHub.mnCPH_X == 0L)
		{
			mrTDCountDown = 30f;
			return;
		}
		// A new spawn centre is chosen only the first time or after a win, so after a loss the
		// attack comes from the same side again. If the chosen quadrant is destroyed, nothing
		// starts and the next update tries again.
		if (mnSpawnCentreX == -1 || mbWonLastRound)
		{
			RandomiseSpawn();
			int quadrantIndexForPos = GetQuadrantIndexForPos((long)mnSpawnCentreX + WorldScript.mDefaultOffset, (long)mnSpawnCentreZ + WorldScript.mDefaultOffset);
			if (SurfaceQuadrantDestroyed[quadrantIndexForPos])
			{
				return;
			}
		}
		mnMobsSuccessfullySpawned = 0;
		mnMobsFailedToSpawn = 0;
		KillsThisAttack = 0;
		PowerUsedThisAttack = 0f;
		mbMobsAreSpawning = true;
		mbAttackUnderway = true;
		GetBaseThreat();
		float num = mrSmoothedBaseThreat;
		// After a loss the starting sub-wave is a fifth of the threat. The attack always runs 5
		// sub-waves past its start.
		if (!mbWonLastRound)
		{
			num /= 5f;
		}
		mnSubWaveLevel = (int)num;
		mnSubWaveMax = mnSubWaveLevel + 5;
		Debug.LogWarning("Starting on wave" + mnSubWaveLevel + " due to base threat of " + GetBaseThreat().ToString("P0") + " - final wave is " + mnSubWaveMax);
		ConfigureSubWaveMakeup();
		mbWonLastRound = true;
	}

	private void SpawnTowerDefenceMob(MobType lType)
	{
		if (DifficultySettings.MobDifficulty != DifficultySettings.eMobDifficulty.Normal && lType == MobType.TD_TunnelNuker)
		{
			return;
		}
		long num = CentralPowerHub.mnCPH_X + mnSpawnCentreX;
		long num2 = CentralPowerHub.mnCPH_Y + mnSpawnCentreY;
		long num3 = CentralPowerHub.mnCPH_Z + mnSpawnCentreZ;
		int num4 = mRand.Next(-16, 16);
		int num5 = mRand.Next(0, 16);
		int num6 = mRand.Next(-16, 16);
		num += num4;
		num2 += num5;
		num3 += num6;
		bool lbLocationObstructed = false;
		Segment segment = TryToSpawnTDMobAt(num, num2, num3, out lbLocationObstructed);
		// The facing vector points from the hub toward the spawn centre, with most of its vertical
		// part removed.
		Vector3 zero = new Vector3(mnSpawnCentreX - CentralPowerHub.mnCPH_X, mnSpawnCentreY - CentralPowerHub.mnCPH_Y, mnSpawnCentreZ - CentralPowerHub.mnCPH_Z);
		zero.Normalize();
		zero.y *= 0.1f;
		Vector3 look = Vector3.zero;
		// On a blocked spot, difficulties other than Normal spawn a tunnelling attacker instead.
		// This still counts as a failed spawn.
		if (lbLocationObstructed)
		{
			if (DifficultySettings.MobDifficulty != DifficultySettings.eMobDifficulty.Normal)
			{
				if (segment == null)
				{
					Debug.LogError("Uh... confused. ");
				}
				MobEntity mobEntity = MobManager.instance.SpawnMob(MobType.TD_TunnelNuker, segment, num, num2, num3, look, zero);
			}
		}
		else if (segment != null)
		{
			MobEntity mobEntity2 = MobManager.instance.SpawnMob(lType, segment, num, num2, num3, look, zero);
			mnMobsSuccessfullySpawned++;
			return;
		}
		mnMobsFailedToSpawn++;
	}

	private void SpawnMobAroundPlayer(MobType lMobType)
	{
		long num = long.MinValue;
		long num2 = long.MaxValue;
		ushort num3 = 0;
		if (lMobType == MobType.WormBoss)
		{
			num3 = 68;
		}
		// Only player heights relative to the origin within each type's band allow a spawn. Camo
		// requires -536..-136, lava worm -1416..-936, and other types have no limit.
		int num4 = -12;
		if (lMobType == MobType.CamoBot)
		{
			num = -536L;
			num2 = -136L;
		}
		if (lMobType == MobType.WormBossLava)
		{
			num = -1416L;
			num2 = -936L;
			num3 = 168;
			num4 = -32;
		}
		long num5 = WorldScript.mLocalPlayer.mnWorldX;
		long num6 = WorldScript.mLocalPlayer.mnWorldY;
		long num7 = WorldScript.mLocalPlayer.mnWorldZ;
		if (NetworkManager.mbHostingServer && NetworkManager.ThreadRunning)
		{
			int count = NetworkManager.instance.mServerThread.connections.Count;
			if (PersistentSettings.mbHeadlessServer && count == 0)
			{
				return;
			}
			int index = mRand.Next(0, count);
			try
			{
				NetworkServerConnection networkServerConnection = NetworkManager.instance.mServerThread.connections[index];
				if (networkServerConnection != null)
				{
					if (networkServerConnection.mState != eNetworkConnectionState.Playing)
					{
						return;
					}
					if (networkServerConnection.mPlayer != null)
					{
						num5 = networkServerConnection.mPlayer.mnWorldX;
						num6 = networkServerConnection.mPlayer.mnWorldY;
						num7 = networkServerConnection.mPlayer.mnWorldZ;
					}
				}
				else
				{
					Console.WriteLine("Can't spawn for null connection!");
				}
			}
			catch (Exception)
			{
				Console.WriteLine("Attempted to spawn a mob around player " + index + " but apparently there were only " + NetworkManager.instance.mServerThread.mPlayingConnections.Count + " connections. There were " + NetworkManager.instance.mServerThread.mPlayingConnections.Count + " playing connections tho!");
			}
		}
		long num8 = num6 - WorldScript.mDefaultOffset;
		// A position of long.MinValue/MaxValue as the band edges means no height limit.
		if (num8 >= num && num8 <= num2)
		{
			long num9 = mRand.Next(-24, 24);
			long num10 = mRand.Next(-24, 24);
			// Offsets are pushed outward to 32..55 blocks from the player on each axis, so nothing
			// appears right next to them.
			if (num9 <= 0)
			{
				num9 -= 32;
			}
			if (num9 > 0)
			{
				num9 += 32;
			}
			if (num10 <= 0)
			{
				num10 -= 32;
			}
			if (num10 > 0)
			{
				num10 += 32;
			}
			num5 += num9;
			num7 += num10;
			num6 += mRand.Next(num4, 4);
			int num11 = -1;
			if (lMobType == MobType.WormBoss)
			{
				num11 = 4;
			}
			if (num11 > 0)
			{
				int num12 = GetCountForQuadrant((int)(num5 - WorldScript.mDefaultOffset), (int)(num7 - WorldScript.mDefaultOffset), lMobType);
				if (num12 >= num11)
				{
					Debug.LogWarning("Cannot spawn any more " + lMobType + " as there are already " + num12 + " int his quadrant!");
					return;
				}
			}
			SpawnMobOnGroundAt(num5, num6, num7, num3, lMobType);
		}
	}

	private void SpawnMobOnGroundAt(long x, long y, long z, ushort lRequiredType, MobType lMobType)
	{
		ushort lType = 0;
		// Steps upward up to 16 times. A mob spawns only where the cube below was solid ground of
		// the required type and the current cube is passable. If the very first spot is already
		// open, it gives up.
		for (int i = 0; i < 16; i++)
		{
			ushort num = lType;
			Segment segment = TryToSpawnMobAt(x, y, z, out lType);
			if (i == 0 && segment != null)
			{
				break;
			}
			if (segment != null && i > 0)
			{
				if (lRequiredType != 0 && num != lRequiredType)
				{
					continue;
				}
				Vector3 zero = Vector3.zero;
				Vector3 look = WorldScript.mLocalPlayer.mLook;
				MobEntity mobEntity = MobManager.instance.SpawnMob(lMobType, segment, x, y, z, zero, look);
				break;
			}
			y++;
		}
	}

	private Segment TryToSpawnTDMobAt(long x, long y, long z, out bool lbLocationObstructed)
	{
		Segment segment = WorldScript.instance.GetSegment(x, y, z);
		Vector3 coordsToUnity = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(x, y, z);
		lbLocationObstructed = false;
		if (segment == null)
		{
			SurvivalParticleManager.mDebugColor = Color.red;
			SurvivalParticleManager.mLastDebugLFPos = coordsToUnity;
			CentralPowerHub.mnMinecartX = x;
			CentralPowerHub.mnMinecartY = y;
			CentralPowerHub.mnMinecartZ = z;
			return null;
		}
		if (!segment.mbInitialGenerationComplete || segment.mbDestroyed)
		{
			return null;
		}
		SurvivalParticleManager.mDebugColor = Color.green;
		SurvivalParticleManager.mLastDebugLFPos = coordsToUnity;
		if (segment.mbIsEmpty)
		{
			return segment;
		}
		ushort cubeNoChecking = segment.GetCubeNoChecking((int)(x % 16), (int)(y % 16), (int)(z % 16));
		if (cubeNoChecking == 0)
		{
			return null;
		}
		if (!CubeHelper.IsTypeConsideredPassable(cubeNoChecking))
		{
			SurvivalParticleManager.mDebugColor = Color.blue;
			SurvivalParticleManager.mLastDebugLFPos = coordsToUnity;
			lbLocationObstructed = true;
			return segment;
		}
		return segment;
	}

	private Segment TryToSpawnMobAt(long x, long y, long z, out ushort lType)
	{
		Segment segment = WorldScript.instance.GetSegment(x, y, z);
		lType = 0;
		if (segment == null)
		{
			CentralPowerHub.mnMinecartX = x;
			CentralPowerHub.mnMinecartY = y;
			CentralPowerHub.mnMinecartZ = z;
			return null;
		}
		if (!segment.mbInitialGenerationComplete || segment.mbDestroyed)
		{
			return null;
		}
		if (segment.mbIsEmpty)
		{
			return segment;
		}
		ushort cubeNoChecking = segment.GetCubeNoChecking((int)(x % 16), (int)(y % 16), (int)(z % 16));
		lType = cubeNoChecking;
		if (cubeNoChecking == 0)
		{
			return null;
		}
		if (!CubeHelper.IsTypeConsideredPassable(cubeNoChecking))
		{
			return null;
		}
		return segment;
	}

	private MobType ChooseBestMobToSpawn(int lnRelY)
	{
		if (lnRelY < -168 && lnRelY > -280)
		{
			return MobType.CamoBot;
		}
		return MobType.OozeBlob;
	}
}
