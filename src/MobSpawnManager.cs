/*
 * Drives survival-mode enemy pressure around the central power hub. It handles ambient spawns near
 * players, tower-defence attacks made of sub-waves, roaming tunnel-nuker spawns and orbital
 * bombardments that clear surface quadrants. Update is the per-tick entry point: it runs
 * bombardment and quadrant upkeep, then ambient spawning, then UpdateTowerDefence. That method
 * first registers and loads the state file, then either counts down to the next attack using a
 * smoothed base-threat figure or spends the current sub-wave's mob budget a few mobs per update.
 * Most state is static and read by other systems, and the constructor logs an error if Initialised
 * is already set.
 */
using System;
using System.IO;
using UnityEngine;

public class MobSpawnManager
{
	/// <summary>
	/// The same file name is also written out literally in the constructor and in
	/// UpdateTowerDefence, so a rename must change those places too.
	/// </summary>
	public const string TD_FILE = "Survival_TD.dat";

	/// <summary>
	/// Set true on load and at the start of each attack, and false whenever the hub is found
	/// destroyed. StartTDWave reads it to decide whether to pick a new spawn centre and whether to
	/// divide the starting wave by 5.
	/// </summary>
	public bool mbWonLastRound;

	/// <summary>
	/// Shared by every random roll in this class: strike scatter, wave makeup, spawn offsets and
	/// player choice.
	/// </summary>
	private System.Random mRand;

	public static bool Initialised;

	public static int ActiveTDMobs;

	public static int ActiveTDHeavyMobs;

	public static int ActiveTDBosses;

	/// <summary>
	/// Indexed as GetQuadrantIndexForPos computes: add 1 when relative X is positive and 2 when
	/// relative Z is positive. All four flags are persisted by SaveTdFile and LoadTdFile.
	/// </summary>
	public static bool[] SurfaceQuadrantDestroyed;

	/// <summary>
	/// Full path of the state file, or null until the world folder is known.
	/// </summary>
	private string lPath;

	/// <summary>
	/// Set together with mrSaveDelay = 60 after each Save that completes without an exception.
	/// </summary>
	public bool mbBackupRequired;

	public float mrSaveDelay;

	/// <summary>
	/// Managed file handle from the disk thread, created once by UpdateTowerDefence. While it is
	/// null, RequestSave has no effect.
	/// </summary>
	private IFCFileHandler mTdFile;

	/// <summary>
	/// Seconds until the next tunnel-nuker attempt. It only counts down while no wave is spawning
	/// and the hub has a position.
	/// </summary>
	private float mrTimeUntilNextNuker = 360f;

	/// <summary>
	/// The next orbital strike is chosen one update and explodes mnPreQueueDelay updates later, so
	/// its charge graphics show first.
	/// </summary>
	private long mnPreQueuedOrbitalX;

	private long mnPreQueuedOrbitalY;

	private long mnPreQueuedOrbitalZ;

	private int mnPreQueuedOrbitalSize;

	private int mnPreQueueDelay;

	/// <summary>
	/// Number of strikes fired in the current bombardment. It widens the scatter, deepens the
	/// target and grows the blast; once it passes 48 the bombardment is switched off.
	/// </summary>
	public static int mnBombardmentCount;

	/// <summary>
	/// Updates to wait before the next strike is chosen.
	/// </summary>
	public static int mnBombardDelay;

	/// <summary>
	/// Bombardment aim point, set by RequestOrbitalStrike and never moved; each strike scatters
	/// around it.
	/// </summary>
	private static long mnBombardX;

	private static long mnBombardY;

	private static long mnBombardZ;

	private int mnUpdates;

	/// <summary>
	/// Current sub-wave. It sets the mob budget and widens the roll range that lets heavier types
	/// appear.
	/// </summary>
	public static int mnSubWaveLevel;

	/// <summary>
	/// Remaining mobs to spawn in the current sub-wave. ConfigureSubWaveMakeup leaves it equal to
	/// the sum of maMobsToSpawnThisSubWave.
	/// </summary>
	public static int mnSubWaveMobCount;

	/// <summary>
	/// An attack ends once mnSubWaveLevel reaches this; it is persisted.
	/// </summary>
	public static int mnSubWaveMax;

	/// <summary>
	/// True from StartTDWave until the last sub-wave is configured or the hub is destroyed
	/// mid-attack.
	/// </summary>
	public static bool mbMobsAreSpawning;

	/// <summary>
	/// Seconds to wait before the next sub-wave starts spawning; it is counted down only while
	/// mbMobsAreSpawning.
	/// </summary>
	public static float mrSubWaveGap;

	/// <summary>
	/// Stays true after spawning stops, until all tower-defence mobs are gone or the hub is
	/// destroyed.
	/// </summary>
	public static bool mbAttackUnderway;

	public static int TotalWavesSeen;

	public static int TotalWavesLosses;

	public static int TotalKills;

	/// <summary>
	/// Only decremented here, by each Update's time step.
	/// </summary>
	public static float MynockSpawnDebounce;

	public static int KillsThisAttack;

	public static float PowerUsedThisAttack;

	/// <summary>
	/// One-shot flag. During spawning it sets slot 18 of the sub-wave makeup to 8 and then clears
	/// itself.
	/// </summary>
	public static bool mbRequestNuker;

	/// <summary>
	/// Reset by AddKill and grown by each Update's time step.
	/// </summary>
	public static float mrTimeSinceKill;

	/// <summary>
	/// Becomes true once the managed file reports a load status other than its default. Until then
	/// UpdateTowerDefence returns early after registering, but if the world folder is still null
	/// the rest of that method runs without loaded state.
	/// </summary>
	private bool mbLoaded;

	/// <summary>
	/// Ambient spawning fires when this drops below zero and then waits 5 seconds.
	/// </summary>
	private float mrSpawnAroundPlayerTime;

	/// <summary>
	/// Per-type spawn counts indexed by (int)MobType. There are 23 slots, and the wrap-around scan
	/// in SpawnMobAndDecrementCount relies on that length.
	/// </summary>
	private int[] maMobsToSpawnThisSubWave;

	/// <summary>
	/// False once all four quadrants are destroyed; StartTDWave then returns without starting an
	/// attack.
	/// </summary>
	public static bool mbSurfaceAttacksActive = true;

	/// <summary>
	/// -1 when idle, otherwise the quadrant index being bombarded.
	/// </summary>
	public static int mnForceBombardment = -1;

	/// <summary>
	/// Seconds until the next attack. It falls only while the smoothed threat is at least 1 and the
	/// hub stands, and a loaded value is floored at 90.
	/// </summary>
	public static float mrTDCountDown = 1800f;

	public static bool mbBaseIsUnthreatening = true;

	public static int mnMobsSuccessfullySpawned;

	public static int mnMobsFailedToSpawn;

	public static float mrHealthScalar = 1f;

	/// <summary>
	/// Last raw threat computed by GetBaseThreat, after agitators, calmers and the 0 floor.
	/// </summary>
	public static float mrPreviousBaseThreat = 1f;

	/// <summary>
	/// Highest smoothed threat seen; it only ever rises.
	/// </summary>
	public static float mrPeakBaseThreat = 1f;

	/// <summary>
	/// Eased toward raw threat by 1/512 of the gap on each countdown update, plus 1/64 for each
	/// rapid-lerp condition GetBaseThreat meets.
	/// </summary>
	public static float mrSmoothedBaseThreat = 1f;

	/// <summary>
	/// Extra threat from wasp agitators: 10% of the capped threat per agitator.
	/// </summary>
	public static float mrBonusThreat = 1f;

	/// <summary>
	/// Spawn centre offset from the hub; -1 means none chosen yet. RandomiseSpawn cannot produce
	/// -1, because its X lies in -288..-272 or 273..287.
	/// </summary>
	public static int mnSpawnCentreX = -1;

	public static int mnSpawnCentreY;

	public static int mnSpawnCentreZ;

	public MobSpawnManager()
	{
		if (Initialised)
		{
			Debug.LogError("Error, MobSpawnManager already initialised!");
		}
		// All four quadrants start intact; LoadTdFile overwrites these flags once the file is
		// read.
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
		// siblings next to it. Until the world's folder is known the path stays null, and Update
		// sets it when it registers the file.
		if (lPath != null)
		{
			lPath = lPath + Path.DirectorySeparatorChar + "Survival_TD.dat";
		}
		mnSubWaveLevel = 0;
	}

	/// <summary>
	/// Writes a float countdown, then the int wave cap, three int totals, four quadrant bools and
	/// four reserved zero ints. LoadTdFile reads the same order up to the bools, and any change
	/// here must keep the two in step.
	/// </summary>
	private bool SaveTdFile(BinaryWriter writer)
	{
		Debug.Log("Saving TD state; " + mrTDCountDown + " until next attack");
		writer.Write(mrTDCountDown);
		writer.Write(mnSubWaveMax);
		int lnReserved = 0;
		writer.Write(TotalWavesSeen);
		writer.Write(TotalWavesLosses);
		writer.Write(TotalKills);
		writer.Write(SurfaceQuadrantDestroyed[0]);
		writer.Write(SurfaceQuadrantDestroyed[1]);
		writer.Write(SurfaceQuadrantDestroyed[2]);
		writer.Write(SurfaceQuadrantDestroyed[3]);
		writer.Write(lnReserved);
		writer.Write(lnReserved);
		writer.Write(lnReserved);
		writer.Write(lnReserved);
		return true;
	}

	/// <summary>
	/// Writes to a temp file, hashes it into a temp CRC file, deletes the old pair and then renames
	/// both temps into place. Creative mode skips saving entirely.
	/// </summary>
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
		string lTempPath = lPath + ".temp";
		string lCrcPath = lPath + ".crc";
		string lCrcTempPath = lPath + ".crc.temp";
		try
		{
			using (FileStream fileStream = new FileStream(lTempPath, FileMode.Create, FileAccess.ReadWrite))
			{
				using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
				{
					SaveTdFile(binaryWriter);
					// Rewinding to the start makes the CRC cover every byte SaveTdFile just wrote
					// into the same stream.
					fileStream.Position = 0L;
					string lCrc = DiskUtils.CalculateCrc32(fileStream);
					File.WriteAllText(lCrcTempPath, lCrc);
					binaryWriter.Close();
				}
			}
			// The old data and CRC files are removed only after both temps exist, because
			// File.Move fails if the target is already there.
			if (File.Exists(lPath))
			{
				File.Delete(lPath);
			}
			if (File.Exists(lCrcPath))
			{
				File.Delete(lCrcPath);
			}
			File.Move(lTempPath, lPath);
			File.Move(lCrcTempPath, lCrcPath);
			mbBackupRequired = true;
			mrSaveDelay = 60f;
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to save TD state to disk. Reason: " + ex.Message);
		}
	}

	/// <summary>
	/// Read back by the disk thread's managed file in the order SaveTdFile writes. The four
	/// reserved ints are not read.
	/// </summary>
	private FCFileLoadAttemptResult LoadTdFile(BinaryReader reader, bool isBackup)
	{
		mrTDCountDown = reader.ReadSingle();
		// The 90-second floor means a loaded world never starts an attack sooner than 90 seconds
		// after loading.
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
		// Surface attacks stay active while at least one quadrant is intact.
		bool lbAnyQuadrantIntact = false;
		for (int i = 0; i < 4; i++)
		{
			if (!SurfaceQuadrantDestroyed[i])
			{
				lbAnyQuadrantIntact = true;
			}
		}
		mbSurfaceAttacksActive = lbAnyQuadrantIntact;
		// Marking the last round as won makes the next attack pick a fresh spawn centre and use
		// its full starting wave.
		mbWonLastRound = true;
		return FCFileLoadAttemptResult.Successful;
	}

	/// <summary>
	/// Starts a bombardment aimed at the given position, with the first strike chosen after 5
	/// updates. A bombardment already in progress is logged and then replaced.
	/// </summary>
	public static void RequestOrbitalStrike(long lx, long ly, long lz)
	{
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
	/// Maps a world position to 0..3 from its sign relative to the world origin, with zero counted
	/// as positive. For example, relative X -10 and Z 30 give 0 + 2 = 2.
	/// </summary>
	private static int GetQuadrantIndexForPos(long lx, long lz)
	{
		int lnRelX = (int)(lx - WorldScript.mDefaultOffset);
		int lnRelZ = (int)(lz - WorldScript.mDefaultOffset);
		if (lnRelX == 0)
		{
			lnRelX = 1;
		}
		if (lnRelZ == 0)
		{
			lnRelZ = 1;
		}
		int lnQuadrant = 0;
		if (lnRelX > 0)
		{
			lnQuadrant++;
		}
		if (lnRelZ > 0)
		{
			lnQuadrant += 2;
		}
		return lnQuadrant;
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
			bool lbAnyQuadrantIntact = false;
			for (int i = 0; i < 4; i++)
			{
				if (!SurfaceQuadrantDestroyed[i])
				{
					lbAnyQuadrantIntact = true;
				}
			}
			mbSurfaceAttacksActive = lbAnyQuadrantIntact;
		}
		// The queued explosion fires on the update its countdown reaches zero.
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
		// Gaps between strikes grow with the count. For counts 0 to 15, Next(1,1) always gives 1;
		// at count 32, Next(1,3) gives 1 or 2.
		mnBombardDelay = mRand.Next(1, mnBombardmentCount / 16 + 1);
		mnBombardmentCount++;
		if (mnBombardmentCount > 48)
		{
			mnForceBombardment = -1;
		}
		long lnStrikeX = mnBombardX;
		long lnStrikeY = mnBombardY;
		long lnStrikeZ = mnBombardZ;
		// At count 20 the strike is 5 blocks below the aim point, X and Z scatter within -10..9,
		// and the blast size is 10. Below count 2, Next(0,0) gives no scatter.
		lnStrikeY -= mnBombardmentCount / 4;
		lnStrikeX += mRand.Next(-(mnBombardmentCount / 2), mnBombardmentCount / 2);
		lnStrikeZ += mRand.Next(-(mnBombardmentCount / 2), mnBombardmentCount / 2);
		mnPreQueuedOrbitalX = lnStrikeX;
		mnPreQueuedOrbitalY = lnStrikeY;
		mnPreQueuedOrbitalZ = lnStrikeZ;
		mnPreQueuedOrbitalSize = mnBombardmentCount / 2;
		// The explosion waits as many updates as the gap before the next strike, so each blast
		// lands just before the next target is chosen.
		mnPreQueueDelay = mnBombardDelay;
		SurvivalParticleManager.TriggerOrbitalChargeGraphics(mnPreQueuedOrbitalX, mnPreQueuedOrbitalY, mnPreQueuedOrbitalZ);
	}

	/// <summary>
	/// Called for each kill; resets the since-kill timer and bumps both kill counters.
	/// </summary>
	public static void AddKill()
	{
		mrTimeSinceKill = 0f;
		KillsThisAttack++;
		TotalKills++;
	}

	/// <summary>
	/// Counts active mobs of one type that lie on the same side of the origin as the given relative
	/// position on both axes. A zero on the caller's side is treated as positive, matching how mob
	/// positions at zero compare.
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
		int lnCount = 0;
		for (int i = 0; i < MobManager.instance.mActiveMobs.Count; i++)
		{
			MobEntity mobEntity = MobManager.instance.mActiveMobs[i];
			if (mobEntity != null && mobEntity.mType == lType)
			{
				// Mob position minus origin, as the caller's position minus origin.
				int lnMobRelX = (int)(mobEntity.mnX - WorldScript.mDefaultOffset);
				int lnMobRelZ = (int)(mobEntity.mnZ - WorldScript.mDefaultOffset);
				bool lbSameSideX = lnMobRelX < 0 == lnX < 0;
				bool lbSameSideZ = lnMobRelZ < 0 == lnZ < 0;
				if (lbSameSideX && lbSameSideZ)
				{
					lnCount++;
				}
			}
		}
		return lnCount;
	}

	/// <summary>
	/// For each intact quadrant, probes a fixed column 272 blocks out on each axis, scanning from
	/// 64 blocks above the origin down to 127 below. At the first solid cube, an existing
	/// SurfaceHiveSpawn ends that column. A Giger cube, or any solid cube once more than 3600
	/// seconds have been played, is replaced by a new SurfaceHiveSpawn. Other solid cubes let the
	/// scan continue downward.
	/// </summary>
	private void UpdateQuadrants()
	{
		for (int i = 0; i < 4; i++)
		{
			if (SurfaceQuadrantDestroyed[i])
			{
				continue;
			}
			int lnRelX = 0;
			int lnRelZ = 0;
			if (i == 0)
			{
				lnRelX = -272;
			}
			if (i == 0)
			{
				lnRelZ = -272;
			}
			if (i == 1)
			{
				lnRelX = -272;
			}
			if (i == 1)
			{
				lnRelZ = 272;
			}
			if (i == 2)
			{
				lnRelX = 272;
			}
			if (i == 2)
			{
				lnRelZ = -272;
			}
			if (i == 3)
			{
				lnRelX = 272;
			}
			if (i == 3)
			{
				lnRelZ = 272;
			}
			long lx = (long)lnRelX + WorldScript.mDefaultOffset;
			long ly = 4611686017890517056L;
			long lz = (long)lnRelZ + WorldScript.mDefaultOffset;
			for (int j = -64; j < 128; j++)
			{
				ly = WorldScript.mDefaultOffset - j;
				Segment segment = WorldScript.instance.GetSegment(lx, ly, lz);
				// An unloaded segment records its position in the hub's minecart coordinates and
				// ends the whole pass, including the remaining quadrants, until the next update.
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
				// Coordinates modulo 16 select the cube inside the 16-block segment.
				ushort cubeNoChecking = segment.GetCubeNoChecking((int)(lx % 16), (int)(ly % 16), (int)(lz % 16));
				if (cubeNoChecking == eCubeTypes.NULL || CubeHelper.IsTypeConsideredPassable(cubeNoChecking))
				{
					continue;
				}
				if (cubeNoChecking == eCubeTypes.SurfaceHiveSpawn)
				{
					j = 999;
					break;
				}
				if (cubeNoChecking == eCubeTypes.Giger || WorldScript.instance.mWorldData.mrWorldTimePlayed > 3600f)
				{
					WorldScript.instance.BuildFromEntity(segment, lx, ly, lz, eCubeTypes.SurfaceHiveSpawn, TerrainData.GetDefaultValue(eCubeTypes.SurfaceHiveSpawn));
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
		// Past this point, spawning runs only on a headless server or once the tutorial has
		// reached its final state.
		if (!PersistentSettings.mbHeadlessServer && SurvivalPlayerScript.meTutorialState != SurvivalPlayerScript.eTutorialState.NowFuckOff)
		{
			return;
		}
		mnUpdates++;
		if (!GameState.GameStarted || !WorldScript.mbHasPlayer || !LocalPlayerScript.mbSpawned || !WorldScript.mbIsServer)
		{
			return;
		}
		// Ambient caps: ooze is 15, or 30 on a headless server, camo bots 15, and worms 15 per
		// kind. Hard difficulty raises ooze and camo to 100.
		int lnMaxOoze = 15;
		if (PersistentSettings.mbHeadlessServer)
		{
			lnMaxOoze = 30;
		}
		int lnMaxCamo = 15;
		if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Hard)
		{
			lnMaxOoze = 100;
		}
		if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Hard)
		{
			lnMaxCamo = 100;
		}
		int lnMaxWorms = 15;
		// Every 5 seconds, one spawn attempt is made for each type below its cap.
		mrSpawnAroundPlayerTime -= MobUpdateThread.mrPreviousUpdateTimeStep;
		if (mrSpawnAroundPlayerTime < 0f)
		{
			if (MobManager.maActiveMobCount[2] < lnMaxCamo)
			{
				SpawnMobAroundPlayer(MobType.CamoBot);
			}
			if (MobManager.maActiveMobCount[4] < lnMaxOoze)
			{
				SpawnMobAroundPlayer(MobType.OozeBlob);
			}
			if (MobManager.maActiveMobCount[20] < lnMaxWorms)
			{
				SpawnMobAroundPlayer(MobType.WormBoss);
			}
			if (MobManager.maActiveMobCount[21] < lnMaxWorms)
			{
				SpawnMobAroundPlayer(MobType.WormBossLava);
			}
			mrSpawnAroundPlayerTime = 5f;
		}
		UpdateTowerDefence();
		// Tunnel nukers spawn between attacks, once the hub has a position. Offsets from
		// Next(-16,16) are pushed out to -288..-272 or 273..287 on X and Z, and Y lies 9 to 12
		// below the hub.
		if (!mbMobsAreSpawning)
		{
			if (CentralPowerHub.mnCPH_X == 0L)
			{
				return;
			}
			mrTimeUntilNextNuker -= MobUpdateThread.mrPreviousUpdateTimeStep;
			if (mrTimeUntilNextNuker <= 0f)
			{
				mrTimeUntilNextNuker = 1f;
				long lnNukerX = mRand.Next(-16, 16);
				long lnNukerY = mRand.Next(-12, -8);
				long lnNukerZ = mRand.Next(-16, 16);
				if (lnNukerX <= 0)
				{
					lnNukerX -= 272;
				}
				if (lnNukerX > 0)
				{
					lnNukerX += 272;
				}
				if (lnNukerZ <= 0)
				{
					lnNukerZ -= 272;
				}
				if (lnNukerZ > 0)
				{
					lnNukerZ += 272;
				}
				lnNukerX += CentralPowerHub.mnCPH_X;
				lnNukerY += CentralPowerHub.mnCPH_Y;
				lnNukerZ += CentralPowerHub.mnCPH_Z;
				int quadrantIndexForPos = GetQuadrantIndexForPos(lnNukerX, lnNukerZ);
				// Retry timing: 5 seconds if the target quadrant is destroyed, 1 second if the
				// segment is missing or not ready, and 60 to 359 seconds after a spawn.
				if (SurfaceQuadrantDestroyed[quadrantIndexForPos])
				{
					mrTimeUntilNextNuker = 5f;
				}
				else
				{
					Segment segment = WorldScript.instance.GetSegment(lnNukerX, lnNukerY, lnNukerZ);
					if (segment == null)
					{
						mrTimeUntilNextNuker = 1f;
						CentralPowerHub.mnMinecartX = lnNukerX;
						CentralPowerHub.mnMinecartY = lnNukerY;
						CentralPowerHub.mnMinecartZ = lnNukerZ;
						return;
					}
					if (!segment.mbInitialGenerationComplete || segment.mbDestroyed)
					{
						mrTimeUntilNextNuker = 1f;
						return;
					}
					MobEntity mobEntity = MobManager.instance.SpawnMob(MobType.TD_TunnelNuker, segment, lnNukerX, lnNukerY, lnNukerZ, Vector3.zero, Vector3.zero);
					mrTimeUntilNextNuker = mRand.Next(60, 360);
				}
			}
		}
		if (MobUpdateThread.mrPreviousUpdateTimeStep > 1f)
		{
			Debug.LogWarning("Error, MobUpdate took " + MobUpdateThread.mrPreviousUpdateTimeStep + " seconds!");
		}
	}

	/// <summary>
	/// Refreshes the active tower-defence counts, finishes loading the state file, then runs one
	/// phase. While mobs are spawning it handles loss, sub-wave gaps and spawning. Otherwise it
	/// smooths threat and counts down to the next attack.
	/// </summary>
	private void UpdateTowerDefence()
	{
		int lnTDMobs = 0 + MobManager.maActiveMobCount[8];
		lnTDMobs += MobManager.maActiveMobCount[7];
		ActiveTDMobs = lnTDMobs;
		ActiveTDHeavyMobs = MobManager.maActiveMobCount[9];
		ActiveTDBosses = MobManager.maActiveMobCount[10];
		if (CentralPowerHub.Destroyed)
		{
			mbWonLastRound = false;
		}
		if (!mbLoaded)
		{
			// First call registers the file and requests a load, then returns. Later calls return
			// until the load status changes from its default, then mark the file ready.
			if (mTdFile == null)
			{
				string currentWorldDir = DiskWorld.GetCurrentWorldDir();
				if (currentWorldDir != null)
				{
					currentWorldDir = currentWorldDir + Path.DirectorySeparatorChar + "Survival_TD.dat";
					lPath = currentWorldDir;
					mTdFile = WorldScript.instance.mDiskThread.RegisterManagedFile(SaveTdFile, LoadTdFile, currentWorldDir);
					mTdFile.RequestLoad();
					return;
				}
			}
			else
			{
				if (mTdFile.LoadStatus == default(FCFileLoadStatus))
				{
					return;
				}
				mTdFile.MarkReady();
				mbLoaded = true;
			}
		}
		// After spawning stops, the attack stays underway until the hub is destroyed or no
		// tower-defence mobs remain.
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
			// A destroyed hub during spawning counts as a loss: it resets the sub-wave, sets a
			// longer countdown and saves.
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
			// Spawn rate scales with what is left: 60 remaining gives 2 per update, and 10
			// remaining gives 1.
			int lnSpawnsThisUpdate = mnSubWaveMobCount / 25;
			if (mnSubWaveMobCount > 0)
			{
				if (lnSpawnsThisUpdate == 0)
				{
					lnSpawnsThisUpdate = 1;
				}
				for (int i = 0; i < lnSpawnsThisUpdate; i++)
				{
					SpawnMobAndDecrementCount();
				}
			}
			return;
		}
		bool lbCountingDown = false;
		float baseThreat = GetBaseThreat();
		float lrThreatDelta = baseThreat - mrSmoothedBaseThreat;
		// Smoothing by 1/512 of the gap: with smoothed 0.5 and threat 2.5, the smoothed value
		// rises by about 0.0039 this update.
		mrSmoothedBaseThreat += lrThreatDelta / 512f;
		if (mrSmoothedBaseThreat >= 1f)
		{
			lbCountingDown = true;
		}
		if (CentralPowerHub.Destroyed)
		{
			lbCountingDown = false;
		}
		if (lbCountingDown)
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

	/// <summary>
	/// Marks the managed file dirty; before the file is registered this has no effect.
	/// </summary>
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
		int lnStartIndex = mRand.Next(maMobsToSpawnThisSubWave.Length);
		// If no slot has spawns left, nothing is spawned and the count is not decremented.
		for (int j = lnStartIndex; j < lnStartIndex + maMobsToSpawnThisSubWave.Length; j++)
		{
			int i = j % maMobsToSpawnThisSubWave.Length;
			if (maMobsToSpawnThisSubWave[i] > 0)
			{
				SpawnTowerDefenceMob((MobType)i);
				maMobsToSpawnThisSubWave[i]--;
				// The count drops even when SpawnTowerDefenceMob fails to place the mob, so
				// failures still advance the sub-wave.
				mnSubWaveMobCount--;
				break;
			}
		}
		if (mnSubWaveMobCount <= 0)
		{
			MoveToNextSubWave();
		}
	}

	/// <summary>
	/// Same base budget formula as ConfigureSubWaveMakeup, using a threat in place of the sub-wave
	/// level. Threat 9.7 gives (9+1)*4 = 40; Normal divides that to 8, then 5 more are added per
	/// wasp agitator.
	/// </summary>
	public static int GetMobCount(float lrThreat)
	{
		int lnCount = ((int)lrThreat + 1) * 4;
		if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Normal)
		{
			lnCount /= 5;
		}
		int lnAgitatorMobs = SegmentUpdater.mnNumWaspAgitators * 5;
		return lnCount + lnAgitatorMobs;
	}

	/// <summary>
	/// Treats the count as a budget spent by AddMobToSpawnWave. The loop condition re-reads the
	/// count each pass, so costlier picks end it sooner. Slot 8 is then raised to at least 5, slot
	/// 18 is set to 8, and the count is rebuilt from the array. For example, level 10 on Hard
	/// starts with 44.
	/// </summary>
	private void ConfigureSubWaveMakeup()
	{
		for (int i = 0; i < maMobsToSpawnThisSubWave.Length; i++)
		{
			maMobsToSpawnThisSubWave[i] = 0;
		}
		mnSubWaveMobCount = (mnSubWaveLevel + 1) * 4;
		if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Normal)
		{
			mnSubWaveMobCount /= 5;
		}
		int lnAgitatorMobs = SegmentUpdater.mnNumWaspAgitators * 5;
		Debug.Log("Wave " + mnSubWaveLevel + " will have " + lnAgitatorMobs + " extra mobs!");
		mnSubWaveMobCount += lnAgitatorMobs;
		for (int j = 0; j < mnSubWaveMobCount; j++)
		{
			AddMobToSpawnWave();
		}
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

	/// <summary>
	/// Fraction of a 0 to (75 + 3*threat) roll range at or above 125. Threat 30 gives range 165 and
	/// 40/165, about 0.24. Below threat 17 the result is 0.
	/// </summary>
	public static float GetHeavyChance(float lrThreat)
	{
		int lnThreat = (int)lrThreat;
		int lnRollRange = 75 + lnThreat * 3;
		int lnThreshold = 125;
		if (lnRollRange < lnThreshold)
		{
			return 0f;
		}
		int lnRollsAbove = lnRollRange - lnThreshold;
		return (float)lnRollsAbove / (float)lnRollRange;
	}

	/// <summary>
	/// Same as GetHeavyChance with a threshold of 250. Threat 100 gives range 375 and 125/375,
	/// about 0.33; it is zero below threat 59.
	/// </summary>
	public static float GetBossChance(float lrThreat)
	{
		int lnThreat = (int)lrThreat;
		int lnRollRange = 75 + lnThreat * 3;
		int lnThreshold = 250;
		if (lnRollRange < lnThreshold)
		{
			return 0f;
		}
		int lnRollsAbove = lnRollRange - lnThreshold;
		return (float)lnRollsAbove / (float)lnRollRange;
	}

	/// <summary>
	/// Each call uses one unit of the loop in ConfigureSubWaveMakeup and deducts extra by type. The
	/// total cost is 1 for a fast wasp, 2 for a wasp, 7 for a heavy and 36 for a boss. Wasps appear
	/// from level 1, heavies from level 18 and bosses from level 59.
	/// </summary>
	private void AddMobToSpawnWave()
	{
		MobType mobType = MobType.TD_Wasp_Fast;
		int lnRollRange = 75;
		lnRollRange += mnSubWaveLevel * 3;
		int lnRoll = mRand.Next(0, lnRollRange);
		if (lnRoll > 75)
		{
			mobType = MobType.TD_Wasp;
			mnSubWaveMobCount--;
		}
		if (lnRoll > 125)
		{
			// At the heavy cap of 50, or the boss cap of 10, the pick adds nothing and its extra
			// deductions are refunded except one.
			if (maMobsToSpawnThisSubWave[9] >= 50)
			{
				mnSubWaveMobCount++;
				return;
			}
			mobType = MobType.TD_Wasp_Heavy;
			mnSubWaveMobCount -= 5;
		}
		if (lnRoll > 250)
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

	/// <summary>
	/// The gap is 90 minus smoothed threat / 3.5, floored at 5; smoothed threat 70 gives a gap of
	/// 70. The next makeup is configured before the end check, so the final pass leaves counts that
	/// spawning never uses.
	/// </summary>
	private void MoveToNextSubWave()
	{
		mnSubWaveLevel++;
		mrSubWaveGap = 90f;
		TotalWavesSeen++;
		mrSubWaveGap -= mrSmoothedBaseThreat / 3.5f;
		if (mrSubWaveGap < 5f)
		{
			mrSubWaveGap = 5f;
		}
		ConfigureSubWaveMakeup();
		if (mnSubWaveLevel >= mnSubWaveMax)
		{
			mbMobsAreSpawning = false;
			// On Normal the persisted wave cap is held at 60 after an attack ends.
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

	/// <summary>
	/// Sums bars/20, power/1875 and ores/275 per minute, each falling back to the current minute
	/// when last minute's figure is zero. 40 bars, 3750 power and 550 ores give 2 + 2 + 2 = 6.
	/// Orbital power can raise the result to as much as 200. It is capped at 200, then agitators
	/// add 10% each and calmers subtract 0.5 each, with a floor of 0.
	/// </summary>
	public static float GetBaseThreat()
	{
		float lrThreat = GameManager.mnBarsLastMin / 20f;
		if (lrThreat == 0f)
		{
			lrThreat = GameManager.mnBarsThisMin / 20f;
		}
		float lrPowerThreat = GameManager.mrPowerLastMin / 1875f;
		if (lrPowerThreat == 0f)
		{
			lrPowerThreat = GameManager.mrPowerThisMin / 1875f;
		}
		float lrOreThreat = (float)GameManager.mnOresLastMin / 275f;
		if (lrOreThreat == 0f)
		{
			lrOreThreat = (float)GameManager.mnOresThisMin / 275f;
		}
		lrThreat += lrPowerThreat;
		lrThreat += lrOreThreat;
		float lrOrbitalThreat = OrbitalEnergyTransmitter.mrGlobalPower / OrbitalEnergyTransmitter.mrMaxPower;
		lrOrbitalThreat *= 200f;
		if (lrThreat < lrOrbitalThreat)
		{
			lrThreat = lrOrbitalThreat;
		}
		if (lrThreat > 200f)
		{
			Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eFlySwatter);
			lrThreat = 200f;
		}
		mrBonusThreat = lrThreat * ((float)SegmentUpdater.mnNumWaspAgitators * 0.1f);
		lrThreat += mrBonusThreat;
		float lrCalmerReduction = (float)SegmentUpdater.mnNumWaspCalmers * 0.5f;
		lrThreat -= lrCalmerReduction;
		if (lrThreat < 0f)
		{
			lrThreat = 0f;
		}
		mrPreviousBaseThreat = lrThreat;
		if (mrSmoothedBaseThreat > mrPeakBaseThreat)
		{
			mrPeakBaseThreat = mrSmoothedBaseThreat;
		}
		// Each condition met adds another 1/64 step toward raw threat, so a quiet base or a very
		// low smoothed value pulls the smoothed threat faster.
		if (mrSmoothedBaseThreat < 0.15f)
		{
			LerpSmoothedThreatRapidly(lrThreat);
		}
		if (GameManager.mnBarsLastMin == 0)
		{
			LerpSmoothedThreatRapidly(lrThreat);
		}
		if (GameManager.mrPowerLastMin == 0f)
		{
			LerpSmoothedThreatRapidly(lrThreat);
		}
		if (GameManager.mnOresLastMin == 0)
		{
			LerpSmoothedThreatRapidly(lrThreat);
		}
		return lrThreat;
	}

	/// <summary>
	/// Moves smoothed threat 1/64 of the way to raw threat: from 0 toward 6 it adds about 0.094.
	/// </summary>
	private static void LerpSmoothedThreatRapidly(float lrThreat)
	{
		float lrThreatDelta = lrThreat - mrSmoothedBaseThreat;
		mrSmoothedBaseThreat += lrThreatDelta / 64f;
	}

	/// <summary>
	/// Example: 15000 power, 100 bars and 2500 ores give 3600 - 300 - 800 - 50 = 2450, then /4 =
	/// 612.5 seconds when the hub stands. The 600 floor applies before scaling, so a win waits at
	/// least 150 seconds and a destroyed hub waits 1200 to 3600 seconds.
	/// </summary>
	private void CalcNextTDTime()
	{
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

	/// <summary>
	/// Picks a spawn centre in the same ring pattern as tunnel nukers and points the hub's minecart
	/// coordinates at it.
	/// </summary>
	private void RandomiseSpawn()
	{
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
		// With every quadrant destroyed the countdown stays negative, so this returns on each
		// update.
		if (!mbSurfaceAttacksActive)
		{
			return;
		}
		if (CentralPowerHub.mnCPH_X == 0L)
		{
			mrTDCountDown = 30f;
			return;
		}
		if (mnSpawnCentreX == -1 || mbWonLastRound)
		{
			RandomiseSpawn();
			int quadrantIndexForPos = GetQuadrantIndexForPos((long)mnSpawnCentreX + WorldScript.mDefaultOffset, (long)mnSpawnCentreZ + WorldScript.mDefaultOffset);
			// If the new centre's quadrant is destroyed, no attack starts, and the next update
			// rolls a different centre.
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
		// Starting level is the truncated smoothed threat, divided by 5 after a loss. Smoothed
		// 23.4 gives levels 23 to 28 after a win, and 4 to 9 after a loss.
		float lrStartingWave = mrSmoothedBaseThreat;
		if (!mbWonLastRound)
		{
			lrStartingWave /= 5f;
		}
		mnSubWaveLevel = (int)lrStartingWave;
		mnSubWaveMax = mnSubWaveLevel + 5;
		Debug.LogWarning("Starting on wave" + mnSubWaveLevel + " due to base threat of " + GetBaseThreat().ToString("P0") + " - final wave is " + mnSubWaveMax);
		ConfigureSubWaveMakeup();
		mbWonLastRound = true;
	}

	private void SpawnTowerDefenceMob(MobType lType)
	{
		// Off Normal difficulty, requested tunnel nukers are skipped without counting as failed.
		if (DifficultySettings.MobDifficulty != DifficultySettings.eMobDifficulty.Normal && lType == MobType.TD_TunnelNuker)
		{
			return;
		}
		// Spawns within a box around the centre: X and Z up to 16 blocks either way, and Y 0 to 15
		// above.
		long lnSpawnX = CentralPowerHub.mnCPH_X + mnSpawnCentreX;
		long lnSpawnY = CentralPowerHub.mnCPH_Y + mnSpawnCentreY;
		long lnSpawnZ = CentralPowerHub.mnCPH_Z + mnSpawnCentreZ;
		int lnOffsetX = mRand.Next(-16, 16);
		int lnOffsetY = mRand.Next(0, 16);
		int lnOffsetZ = mRand.Next(-16, 16);
		lnSpawnX += lnOffsetX;
		lnSpawnY += lnOffsetY;
		lnSpawnZ += lnOffsetZ;
		bool lbLocationObstructed = false;
		Segment segment = TryToSpawnTDMobAt(lnSpawnX, lnSpawnY, lnSpawnZ, out lbLocationObstructed);
		Vector3 lLook = new Vector3(mnSpawnCentreX - CentralPowerHub.mnCPH_X, mnSpawnCentreY - CentralPowerHub.mnCPH_Y, mnSpawnCentreZ - CentralPowerHub.mnCPH_Z);
		lLook.Normalize();
		// Shrinking Y after normalising keeps the facing mostly horizontal.
		lLook.y *= 0.1f;
		Vector3 lBlockOffset = Vector3.zero;
		// An obstructed cell counts as failed; off Normal it spawns a tunnel nuker there in place
		// of the requested type.
		if (lbLocationObstructed)
		{
			if (DifficultySettings.MobDifficulty != DifficultySettings.eMobDifficulty.Normal)
			{
				if (segment == null)
				{
					Debug.LogError("Uh... confused. ");
				}
				MobEntity mobEntity = MobManager.instance.SpawnMob(MobType.TD_TunnelNuker, segment, lnSpawnX, lnSpawnY, lnSpawnZ, lBlockOffset, lLook);
			}
		}
		else if (segment != null)
		{
			MobEntity lSpawnedMob = MobManager.instance.SpawnMob(lType, segment, lnSpawnX, lnSpawnY, lnSpawnZ, lBlockOffset, lLook);
			mnMobsSuccessfullySpawned++;
			return;
		}
		mnMobsFailedToSpawn++;
	}

	/// <summary>
	/// Depth bands relative to the origin gate some types. Camo bots need Y between -536 and -136,
	/// and lava worms between -1416 and -936, over magma and dropping up to 32. Worm bosses need
	/// Giger below them.
	/// </summary>
	private void SpawnMobAroundPlayer(MobType lMobType)
	{
		long lnMinRelY = long.MinValue;
		long lnMaxRelY = long.MaxValue;
		ushort lRequiredType = 0;
		if (lMobType == MobType.WormBoss)
		{
			lRequiredType = eCubeTypes.Giger;
		}
		int lnMinOffsetY = -12;
		if (lMobType == MobType.CamoBot)
		{
			lnMinRelY = -536L;
			lnMaxRelY = -136L;
		}
		if (lMobType == MobType.WormBossLava)
		{
			lnMinRelY = -1416L;
			lnMaxRelY = -936L;
			lRequiredType = eCubeTypes.MagmaFluid;
			lnMinOffsetY = -32;
		}
		long lnSpawnX = WorldScript.mLocalPlayer.mnWorldX;
		long lnSpawnY = WorldScript.mLocalPlayer.mnWorldY;
		long lnSpawnZ = WorldScript.mLocalPlayer.mnWorldZ;
		// When hosting, a random connection's player replaces the local player if that connection
		// is playing. An indexing exception is logged and the local player's position is kept.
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
						lnSpawnX = networkServerConnection.mPlayer.mnWorldX;
						lnSpawnY = networkServerConnection.mPlayer.mnWorldY;
						lnSpawnZ = networkServerConnection.mPlayer.mnWorldZ;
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
		long lnRelY = lnSpawnY - WorldScript.mDefaultOffset;
		if (lnRelY >= lnMinRelY && lnRelY <= lnMaxRelY)
		{
			// Next(-24,24) is pushed out to -56..-32 or 33..55, keeping spawns off the player.
			long lnOffsetX = mRand.Next(-24, 24);
			long lnOffsetZ = mRand.Next(-24, 24);
			if (lnOffsetX <= 0)
			{
				lnOffsetX -= 32;
			}
			if (lnOffsetX > 0)
			{
				lnOffsetX += 32;
			}
			if (lnOffsetZ <= 0)
			{
				lnOffsetZ -= 32;
			}
			if (lnOffsetZ > 0)
			{
				lnOffsetZ += 32;
			}
			lnSpawnX += lnOffsetX;
			lnSpawnZ += lnOffsetZ;
			lnSpawnY += mRand.Next(lnMinOffsetY, 4);
			// Worm bosses are limited to 4 per quadrant around the spawn point.
			int lnQuadrantCap = -1;
			if (lMobType == MobType.WormBoss)
			{
				lnQuadrantCap = 4;
			}
			if (lnQuadrantCap > 0)
			{
				int lnQuadrantCount = GetCountForQuadrant((int)(lnSpawnX - WorldScript.mDefaultOffset), (int)(lnSpawnZ - WorldScript.mDefaultOffset), lMobType);
				if (lnQuadrantCount >= lnQuadrantCap)
				{
					Debug.LogWarning("Cannot spawn any more " + lMobType + " as there are already " + lnQuadrantCount + " int his quadrant!");
					return;
				}
			}
			SpawnMobOnGroundAt(lnSpawnX, lnSpawnY, lnSpawnZ, lRequiredType, lMobType);
		}
	}

	/// <summary>
	/// Steps upward up to 16 blocks from a solid start and spawns in the first open cell. If the
	/// starting cell is already open, nothing spawns, so mobs land only on a surface.
	/// </summary>
	private void SpawnMobOnGroundAt(long x, long y, long z, ushort lRequiredType, MobType lMobType)
	{
		ushort lType = 0;
		for (int i = 0; i < 16; i++)
		{
			ushort lTypeBelow = lType;
			Segment segment = TryToSpawnMobAt(x, y, z, out lType);
			if (i == 0 && segment != null)
			{
				break;
			}
			if (segment != null && i > 0)
			{
				// lTypeBelow is the cube read on the previous step, one block lower, which must
				// match the required type when one is given.
				if (lRequiredType != 0 && lTypeBelow != lRequiredType)
				{
					continue;
				}
				Vector3 lBlockOffset = Vector3.zero;
				Vector3 look = WorldScript.mLocalPlayer.mLook;
				MobEntity mobEntity = MobManager.instance.SpawnMob(lMobType, segment, x, y, z, lBlockOffset, look);
				break;
			}
			y++;
		}
	}

	/// <summary>
	/// Returns null for missing, ungenerated or destroyed segments and for NULL cubes. It returns
	/// the segment for empty, passable or obstructed cells, setting the flag for obstructed ones.
	/// The debug colour is red for missing, green when loaded and blue when obstructed.
	/// </summary>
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
		if (cubeNoChecking == eCubeTypes.NULL)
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

	/// <summary>
	/// Returns a segment only when the cell is open. lType reports the cube read, or 0 when the
	/// segment is missing, not ready or empty.
	/// </summary>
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
		if (cubeNoChecking == eCubeTypes.NULL)
		{
			return null;
		}
		if (!CubeHelper.IsTypeConsideredPassable(cubeNoChecking))
		{
			return null;
		}
		return segment;
	}

	/// <summary>
	/// Camo bots for relative Y strictly between -280 and -168; ooze blobs everywhere else.
	/// </summary>
	private MobType ChooseBestMobToSpawn(int lnRelY)
	{
		if (lnRelY < -168 && lnRelY > -280)
		{
			return MobType.CamoBot;
		}
		return MobType.OozeBlob;
	}
}
