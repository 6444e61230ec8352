/// <summary>
/// Tracks the world-loading sequence in a single volatile static state, which callers advance by
/// calling the Notify method for the step they have just finished. Most methods simply overwrite
/// State. NotifyStartingScene may leave it unchanged, and NotifyPlayerSpawned and
/// NotifyGameThreadsStarted also set GameState flags. Where there is a branch, the next step
/// depends on whether this process is the server and whether it came from the front end, so server
/// and client take different paths through the same enum. NotifyWorldConversionFailed and
/// NotifyFatalError both jump straight to ExitingGame.
/// </summary>
public abstract class WorldLoadState
{
	public static volatile WorldLoadStateEnum State = WorldLoadStateEnum.WaitingForSceneToLoad;
	
	/// <summary>
	/// A client that came from the front end keeps whatever state its connection steps have already
	/// set. Every other case restarts at WaitingForSceneToLoad.
	/// </summary>
	public static void NotifyStartingScene()
	{
		if( !PersistentSettings.CameFromFrontEnd ||
		    WorldScript.mbIsServer )
		{
			State = WorldLoadStateEnum.WaitingForSceneToLoad;
		}
	}
	
	/// <summary>
	/// A server from the front end starts its disk thread next. A client from the front end skips
	/// the disk thread and mod files and goes straight to LoadItems. Anything else loads the world
	/// list, which leads on to world selection.
	/// </summary>
	public static void NotifySceneLoaded()
	{
		if( PersistentSettings.CameFromFrontEnd )
		{
			if( WorldScript.mbIsServer )
			{
				State = WorldLoadStateEnum.StartDiskThread;
			}
			else
			{
				State = WorldLoadStateEnum.LoadItems;
			}
		}
		else
		{
			State = WorldLoadStateEnum.LoadWorlds;
		}
	}
	
	public static void NotifyWorldsLoaded()
	{
		State = WorldLoadStateEnum.WorldSelection;
	}
	
	/// <summary>
	/// A server goes on to start its disk thread, while a client connects to a server instead.
	/// </summary>
	public static void NotifyWorldSelected()
	{
		if( WorldScript.mbIsServer )
		{
			State = WorldLoadStateEnum.StartDiskThread;
		} else {
			State = WorldLoadStateEnum.ConnectToServerFromTScreen;
		}
	}
	
	public static void NotifyStartedDiskThread()
	{
		State = WorldLoadStateEnum.DiskThreadStarting;
	}
	
	public static void NotifyDiskThreadStarted()
	{
		State = WorldLoadStateEnum.BeginLoadingModdingFiles;
	}
	
	public static void NotifyLoadingModdingFiles()
	{
		State = WorldLoadStateEnum.LoadingModMappingsFile;
	}
	
	public static void NotifyLoadedModMappingsFile()
	{
		State = WorldLoadStateEnum.LoadingModSettingsFile;
	}
	
	public static void NotifyLoadedModSettingsFile()
	{
		State = WorldLoadStateEnum.LoadItems;
	}
	
	public static void NotifyItemsLoaded()
	{
		State = WorldLoadStateEnum.RegisteringModHandlers;
	}
	
	/// <summary>
	/// A server checks the world version and then loads player data itself. A client asks the
	/// server for its player data instead.
	/// </summary>
	public static void NotifyRegisteredModHandlers()
	{
		if( WorldScript.mbIsServer )
		{
			State = WorldLoadStateEnum.CheckWorldVersion;
		} 
		else 
		{
			State = WorldLoadStateEnum.RequestInitialPlayerData;
		}
	}
	
	public static void NotifyWorldVersionOkay()
	{
		State = WorldLoadStateEnum.LoadPlayerData;
	}
	
	public static void NotifyConvertingWorld()
	{
		State = WorldLoadStateEnum.WorldConversion;
	}
	
	public static void NotifyWorldConversionFailed()
	{
		State = WorldLoadStateEnum.ExitingGame;
	}
	
	public static void NotifyWorldConversionComplete()
	{
		State = WorldLoadStateEnum.LoadPlayerData;
	}
	
	public static void NotifyLoadingPlayerData()
	{
		State = WorldLoadStateEnum.LoadingPlayerData;
	}
	
	public static void NotifyPlayerDataLoaded()
	{
		State = WorldLoadStateEnum.StartRemainingGameThreads;
	}
	
	public static void NotifyJoiningHost()
	{
		State = WorldLoadStateEnum.SendLoadingFinished;
	}
	
	// For server only.
	public static void NotifyStartingClientGame()
	{
		State = WorldLoadStateEnum.StartRemainingGameThreads;
	}
	
	/// <summary>
	/// SpawnPlayerObject refuses every avatar until PlayerSpawned is set here.
	/// </summary>
	public static void NotifyPlayerSpawned()
	{
		GameState.PlayerSpawned = true;
		// The render thread draws nothing before the player spawns, so it is woken for the segments
		// (and their entities' models) that were made dirty while the world loaded.
		SegmentMeshCreator.instance.mMeshRenderer.KickRenderThread();
		State = WorldLoadStateEnum.Playing;
	}
	
	/// <summary>
	/// Besides moving to SpawnPlayer, this raises GameStarted, which DoLocalChat requires before it
	/// shows anything.
	/// </summary>
	public static void NotifyGameThreadsStarted()
	{
		State = WorldLoadStateEnum.SpawnPlayer;
		GameState.GameStarted = true;
	}
	
	public static void NotifyConnectingToServer()
	{
		State = WorldLoadStateEnum.ConnectingToServer;
	}
	
	public static void NotifySendingHello()
	{
		State = WorldLoadStateEnum.SentHello;
	}
	
	public static void NotifySendingAck()
	{
		State = WorldLoadStateEnum.SentHandshake;
	}
	
	/// <summary>
	/// Coming from the front end, the client loads the scene before asking for the world view.
	/// Otherwise it asks for the world view at once.
	/// </summary>
	public static void NotifyReceivedServerAck()
	{
		if( PersistentSettings.CameFromFrontEnd )
		{
			State = WorldLoadStateEnum.BeginLoadingScene;
		} 
		else 
		{
			State = WorldLoadStateEnum.RequestWorldView;
		}
	}
	
	/// <summary>
	/// A survival player without research data goes through RequestInitialResearchData first.
	/// NotifyReceivedResearchData then brings it to the same ObtainNetworkPlayerData step that
	/// creative players reach directly.
	/// </summary>
	public static void NotifyReceivedSurvivalPlayerData( bool haveResearch )
	{
		if( haveResearch )
		{
			State = WorldLoadStateEnum.ObtainNetworkPlayerData;
		}
		else
		{
			State = WorldLoadStateEnum.RequestInitialResearchData;
		}
	}
	
	public static void NotifyReceivedCreativePlayerData()
	{
		State = WorldLoadStateEnum.ObtainNetworkPlayerData;
	}
	
	public static void NotifyReceivedResearchData()
	{
		State = WorldLoadStateEnum.ObtainNetworkPlayerData;
	}

	public static void NotifyObtainedNetworkPlayerData()
	{
		State = WorldLoadStateEnum.JoinHost;
	}
	
	/// <summary>
	/// A front-end client waits for the scene next, and NotifySceneLoaded then moves it to
	/// LoadItems.
	/// </summary>
	public static void NotifyReceivedWorldView()
	{
		if( PersistentSettings.CameFromFrontEnd )
		{
			State = WorldLoadStateEnum.WaitingForSceneToLoad;
		} 
		else 
		{
			State = WorldLoadStateEnum.LoadItems;
		}
	}
	
	public static void NotifySentLoadingFinished()
	{
		State = WorldLoadStateEnum.StartingClientGame;
	}
	
	public static void NotifyLoadingScene()
	{
		State = WorldLoadStateEnum.RequestWorldView;
	}

	public static void NotifyRequestedWorldView()
	{
		State = WorldLoadStateEnum.WaitingForWorldView;
	}
	
	public static void NotifyRequestedInitialPlayerData()
	{
		State = WorldLoadStateEnum.WaitingForPlayerData;
	}
	
	public static void NotifyRequestedInitialResearchData()
	{
		State = WorldLoadStateEnum.WaitingForResearchData;
	}
	
	public static void NotifyFatalError()
	{
		State = WorldLoadStateEnum.ExitingGame;
	}
}
