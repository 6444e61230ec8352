using System;
using System.IO;
using UnityEngine;
using Xunit;

// The dedicated server in this process (as MachineTests starts it) with the game joined to it as its own process
// ("+connect 127.0.0.1:<port>"): what the server does for a playing client.
public class NetworkFaultTests : IClassFixture<NetworkFaultTests.ServerWithClient>
{
	const int PORT = 27110;

	public class ServerWithClient : Game.ServerDomain
	{
		readonly PlayerProcess mClient;

		public ServerWithClient() : base("netfaults", PORT)
		{
			mClient = new PlayerProcess(Path.Combine(Game.DataFolder, "netfaults-client"), "+connect", "127.0.0.1:" + PORT);
			Run(WaitForClient);
		}

		static void WaitForClient()
		{
			Assert.True(Game.RunUntil(() => Client != null, 90), "the client did not finish its join");
		}

		public override void Dispose()
		{
			mClient.Dispose();
			base.Dispose();
		}
	}

	readonly ServerWithClient mWorld;

	public NetworkFaultTests(ServerWithClient world) { mWorld = world; }

	// The joined client's connection, once it plays, from the copy of the list that the server thread hands other threads.
	static NetworkServerConnection Client
	{
		get { return NetworkManager.instance.mServerThread.GetConnections().Find(c => c.mPlayer != null && c.mState == eNetworkConnectionState.Playing); }
	}

	static Segment ReadySegment(long x, long y, long z)
	{
		Assert.True(Game.RunUntil(() => WorldScript.instance.GetSegment(x, y, z) != null && WorldScript.instance.GetSegment(x, y, z).mbInitialGenerationComplete, 30));
		return WorldScript.instance.GetSegment(x, y, z);
	}

	// An item that the client dropped expires: it leaves the items that are pushed to clients, and the network thread runs on.
	[Fact]
	public void AnExpiredDroppedItemLeavesTheServerThreadRunningAndTheClientConnected()
	{
		mWorld.Run(() =>
		{
			long x = WorldScript.instance.mWorldData.mSpawnX + 3, y = WorldScript.instance.mWorldData.mSpawnY + 2, z = WorldScript.instance.mWorldData.mSpawnZ;
			Segment lSegment = ReadySegment(x, y, z);
			Assert.True(Client.mPlayer.mFrustrum.CheckSent(lSegment.baseX, lSegment.baseY, lSegment.baseZ));
			// What the server does with the client's drop command.
			DroppedItemData lDropped = ItemManager.instance.DropItemServer(ItemManager.SpawnCubeStack(eCubeTypes.OreCopper, 0, 1), lSegment, x, y, z, Vector3.zero, Vector3.zero, Client.mPlayer.mnID);
			Assert.NotNull(lDropped);
			lDropped.mrLifeRemaining = 1f;

			Assert.True(Game.RunUntil(() => !lSegment.mDroppedItems.Contains(lDropped), 15), "the item did not expire");
			Assert.DoesNotContain(lDropped, ItemManager.instance.mDroppedItems);
			// Past a whole round of item pushes (one every CLIENT_ITEM_UPDATE_INTERVAL seconds).
			Game.RunUntil(() => NetworkServerThread.ThreadCrashException != null, (int)ItemManager.CLIENT_ITEM_UPDATE_INTERVAL * 2 + 2);
			Assert.Null(NetworkServerThread.ThreadCrashException);
			Assert.NotNull(Client);
		});
	}

	// A machine window's command, as the server reads it off the wire from the client, reaches the window's handler.
	[Fact]
	public void AMassStorageOutputPortCommandFromTheClientSetsThePortsExemplar()
	{
		mWorld.Run(() =>
		{
			long x = WorldScript.instance.mWorldData.mSpawnX - 4, y = WorldScript.instance.mWorldData.mSpawnY, z = WorldScript.instance.mWorldData.mSpawnZ + 4;
			// The port as the node worker makes it for a built block (the data files hold no block for it yet).
			MassStorageOutputPort lPort = (MassStorageOutputPort)EntityManager.instance.CreateSegmentEntityFromCube(ReadySegment(x, y, z), x, y, z, eCubeTypes.MassStorageOutputPort, 0, 0);

			NetworkInterfaceCommand lCommand = new NetworkInterfaceCommand();
			lCommand.interfaceName = MassStorageOutputPortWindow.InterfaceName;
			lCommand.command = MassStorageOutputPortWindow.InterfaceSetExemplar;
			lCommand.target = lPort;
			lCommand.itemContext = ItemManager.SpawnCubeStack(eCubeTypes.OreCopper, 0, 1);
			NetworkInterfaceResponse lResponse = UIManager.HandleClientInterfaceCommand(Client.mPlayer, lCommand);

			Assert.NotNull(lResponse);
			Assert.Same(lCommand.itemContext, lPort.Exemplar);
		});
	}
}
