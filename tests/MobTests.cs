using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

// Mobs, the give command and dropped items on a dedicated server world in this process, started as MachineTests
// starts one; the server's typed general commands go through the console's list as ServerConsole hands them on.
public class MobTests : IClassFixture<MobTests.ServerWorld>
{
	public class ServerWorld : Game.ServerDomain
	{
		public ServerWorld() : base("mobs", 27141) { }
	}

	readonly ServerWorld mWorld;

	public MobTests(ServerWorld world) { mWorld = world; }

	// Types the line as the server's console does with a line that is none of its own commands; returns the answer.
	static string Type(string line)
	{
		string lAnswer = string.Empty;
		Assert.True(global::Console.Instance.CatchCommand(line, (message, type) => lAnswer += message + "\n"));
		return lAnswer;
	}

	// The exceptions logged since the given length of the log.
	static string ExceptionsSince(long from)
	{
		string lLog = Game.LogSince(from);
		int lAt = lLog.IndexOf("Exception", StringComparison.Ordinal);
		return lAt < 0 ? string.Empty : lLog.Substring(Math.Max(0, lAt - 200), Math.Min(1500, lLog.Length - Math.Max(0, lAt - 200)));
	}

	static List<MobEntity> Mobs()
	{
		lock (MobManager.instance.mActiveMobs) return MobManager.instance.mActiveMobs.FindAll(m => m != null && m.mbActive);
	}

	static bool Dead(MobEntity mob)
	{
		// A worm boss stays in the list in its dead state, as its code keeps it.
		return !mob.mbActive || (mob is WormBoss && ((WormBoss)mob).meState == WormBoss.eState.eDead);
	}

	// The types that MobManager.CreateMobInstance makes no mob for.
	static readonly MobType[] REFUSED = { MobType.PowerLeech, MobType.Wasp, MobType.MoleMachine_T2, MobType.MoleMachine_T3, MobType.LilDigger, MobType.ArachnidRock };

	[Fact]
	public void SpawnmobSpawnsEachTypeItCanMakeBesideTheServersPlayerAndEachLivesAndDiesWithNoException()
	{
		mWorld.Run(() =>
		{
			long lFrom = Game.LogLength;
			Player lPlayer = WorldScript.mLocalPlayer;
			Assert.Contains("usage: spawnmob <type>", Type("spawnmob"));
			Assert.Contains("Unknown mob type: dragon", Type("spawnmob dragon"));
			foreach (MobType lType in Enum.GetValues(typeof(MobType)))
			{
				if (lType == MobType.NumMobs) continue;
				List<MobEntity> lBefore = Mobs();
				string lAnswer = Type("spawnmob " + lType.ToString().ToLower());
				MobEntity lMob = Mobs().Find(m => !lBefore.Contains(m));
				if (Array.IndexOf(REFUSED, lType) >= 0)
				{
					Assert.Contains("Could not spawn: " + lType, lAnswer);
					Assert.Null(lMob);
					continue;
				}
				Assert.True(lMob != null, lType + ": " + lAnswer);
				Assert.Contains("spawned: " + lMob.mType, lAnswer);
				Assert.Equal(lPlayer.mnWorldX, lMob.mnX);
				Assert.Equal(lPlayer.mnWorldZ, lMob.mnZ);
				// Its object is made from its prefab, with what its own script finds, and runs for a while.
				Assert.True(Game.RunUntil(() => lMob.mWrapper != null && lMob.mWrapper.mbHasGameObject || Dead(lMob), 5), lType.ToString());
				// A hit that it lives through, which its object shows.
				if (!Dead(lMob)) lMob.TakeDamage(1);
				Game.RunUntil(() => false, 1);

				// Killed; a mob whose code ignores damage is removed as its owner removes it.
				if (!Dead(lMob)) lMob.TakeDamage(lMob.mnHealth + 100000);
				if (!Game.RunUntil(() => Dead(lMob), 8)) MobManager.instance.DestroyMob(lMob);
				Assert.True(Dead(lMob), lType.ToString());
				Game.RunUntil(() => false, 1);
				Assert.True(lMob is WormBoss || lMob.mWrapper == null, lType.ToString());
				Assert.Equal(string.Empty, ExceptionsSince(lFrom));
			}
		});
	}

	[Fact]
	public void GivePutsTheItemIntoTheServersPlayersInventoryAndItsDumpShowsIt()
	{
		mWorld.Run(() =>
		{
			PlayerInventory lInventory = WorldScript.mLocalPlayer.mInventory;
			Assert.Contains("valid commands: research item", Type("give"));
			Assert.Contains("unknown item: [Nothing Such]", Type("give item \"Nothing Such\" 2"));
			Assert.Contains("give player 3 Blank Key", Type("give item \"Blank Key\" 3"));
			Assert.Equal(3, lInventory.GetItemCount(4009));

			// What the server's inventory command prints for a player.
			StringWriter lOut = new StringWriter();
			TextWriter lConsole = System.Console.Out;
			System.Console.SetOut(lOut);
			try { ServerConsole.instance.DumpInventory(lInventory); }
			finally { System.Console.SetOut(lConsole); }
			Assert.Contains("3x Blank Key", lOut.ToString());
		});
	}

	[Fact]
	public void ADroppedCubeIsShownAsAnItemCubeAndTheKeyThatAKilledSurfaceOozeDropsAsAnUnknownItem()
	{
		mWorld.Run(() =>
		{
			long lFrom = Game.LogLength;
			Player lPlayer = WorldScript.mLocalPlayer;
			DroppedItemData lOre = ItemManager.DropNewCubeStack(eCubeTypes.OreCopper, 0, 2, lPlayer.mnWorldX + 1, lPlayer.mnWorldY + 1, lPlayer.mnWorldZ, Vector3.zero);
			Assert.True(Game.RunUntil(() => lOre.mWrapper != null && lOre.mWrapper.mbHasGameObject, 5), "ore shown");
			Assert.Equal(SpawnableObjectEnum.ItemCube, lOre.mWrapper.mGameObjectList[0].GetComponent<SpawnableObjectScript>().spawnableObjectID);
			Assert.NotNull(lOre.mWrapper.mGameObjectList[0].GetComponent<ItemScript>());

			// Far enough from the player that the player doesn't collect the drop at once.
			long x = lPlayer.mnWorldX + 12, y = lPlayer.mnWorldY, z = lPlayer.mnWorldZ;
			BlobMob lOoze = (BlobMob)MobManager.instance.SpawnMob(MobType.OozeBlob, WorldScript.instance.GetSegment(x, y, z), x, y, z, Vector3.zero, Vector3.forward);
			Assert.Equal(BlobMob.eBlobType.eBlob_Snow, lOoze.meBlobType);
			Game.RunUntil(() => false, 1);
			lOoze.TakeDamage(lOoze.mnHealth);
			Assert.True(Game.RunUntil(() => !lOoze.mbActive, 5), "ooze died");
			// The key's object, made from the prefab that its item entry names.
			ItemScript lKey = null;
			Assert.True(Game.RunUntil(() => (lKey = Array.Find((ItemScript[])UnityEngine.Object.FindObjectsOfType(typeof(ItemScript)), i => i.mItem.mnItemID == 4009 || i.mItem.mnItemID == 4010)) != null, 5), ExceptionsSince(lFrom));
			Assert.Equal(SpawnableObjectEnum.UnknownItem, lKey.GetComponent<SpawnableObjectScript>().spawnableObjectID);
			Game.RunUntil(() => false, 1);
			Assert.Equal(string.Empty, ExceptionsSince(lFrom));
		});
	}

	// The tower-defence state as MobSpawnManager.Save writes it, with the checksum that the world's loader checks it by.
	[Fact]
	public void TheTowerDefenceStateIsSavedWithItsChecksum()
	{
		mWorld.Run(() =>
		{
			string lPath = Path.Combine(DiskWorld.GetCurrentWorldDir(), "Survival_TD.dat");
			File.Delete(lPath + ".crc");
			MobUpdateThread.instance.mMobSpawnManager.Save();
			Assert.True(File.Exists(lPath + ".crc"), "no checksum written");
			Assert.Equal(DiskUtils.CalculateCrc32(lPath), File.ReadAllText(lPath + ".crc"));
		});
	}

	[Fact]
	public void ABuilderMinionThatHasBuiltWorksOutItsRouteBackToItsPointBesideTheThrone()
	{
		mWorld.Run(() =>
		{
			MinionBrainScript lBrain = new MinionBrainScript(new MinionPowerScript());
			Vector3 lSite = OldMobManagerScript.instance.mThronePos + new Vector3(30f, 0f, 30f);
			lBrain.Build(ref lSite, 0);
			// Arrived at the site, it builds for five seconds, then picks where to return to.
			lBrain.meTask = MinionBrainScript.eTask.eBuilding;
			lBrain.Update(lSite, 6f);
			Assert.Equal(MinionBrainScript.eJob.eGetOrders, lBrain.meJob);
			Vector3 lReturn = lBrain.mFinalTarg;
			Assert.Equal(OldMobManagerScript.instance.mThronePos.y + 4f, lReturn.y);
			lBrain.Update(lSite, 0.1f);
			lBrain.Update(lSite, 0.1f);
			Assert.Equal(MinionBrainScript.eTask.eGetNextBlockInRoute, lBrain.meTask);
			Assert.Equal(lReturn, lBrain.mFinalTarg);
		});
	}
}
