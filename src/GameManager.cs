/*
 * Keeps global production counters, steps the game through its leave-and-unload sequence, and
 * creates or removes player avatars on the Unity main thread. Static counters gather bars, ore,
 * power and coal. Update rolls the per-minute counters every 60 seconds, and LowFrequencyUpdate
 * rolls the per-tick power and adds player and HUD work. Players to spawn or drop arrive through
 * two concurrent queues, which UpdatePlayerObjects empties on every frame spent in LoadingWorld,
 * Playing, LeavingWorld or UnloadingWorld. Either LeaveWorld overload starts leaving, and
 * UpdateState then moves on to UnloadingWorld and shuts the world down. Start must run first,
 * because it creates the queues and sets instance.
 */
using UnityEngine;
#pragma warning disable 108,114

using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System;


public class GameManager : MonoBehaviour
{
	/// <summary>
	/// This is the minimum time, in seconds, that a server stays in LeavingWorld. It holds even
	/// after all three worker threads report that they are done, because mrLeavingTimer must pass
	/// it as well.
	/// </summary>
	public const float LEAVING_WAIT_TIME = 3f;

	public Material FluidMaterial;

	/// <summary>
	/// Start assigns this, so it is null until the component has started.
	/// </summary>
	public static GameManager instance;
	public System.Random mRand;
	/// <summary>
	/// A static copy of Time.time, refreshed in Start and again at the top of every Update.
	/// </summary>
	public static float time;

	private LowFrequencyThread mLFThread;
    private FluidManager mFluidSim;
    
	public GameObject mMobHolder;
	public GameObject mPlayerJoinEffectLinger;
	public GameObject mPlayerJoinEffect;
	public GameObject mPlayerLeaveEffect;
	public PrefabHolder mPrefabHolder;
    public InjectionManager mInjectionManager;

	public GameObject networkPlayerPrefab;

	public bool mbDoFullEntityCheck = false;

	/// <summary>
	/// Counters ending in ThisMin accumulate until Update rolls them into the LastMin fields.
	/// Counters ending in ThisTick are rolled by LowFrequencyUpdate, and only in survival mode.
	/// </summary>
	public static float mrPowerThisMin;
	public static float mrPowerThisTick;
	public static float mrPowerLastTick;
	public static float mrTotalPowerGeneratedMin;
	public static float mrTotalPowerGenerated;
	public static float mrTotalTimeSimulated;
	public static float mrTotalServerTime;
	public static int mnTotalBars;
	public static int mnTotalOre;
    public static int mnTotalCoalBurnedInLastMinute;
    public static int mnTotalCoalBurnedInCurrentMinute;
	public static int mnOresThisMin;
	public static float mrTotalSolarPower;
	public static float mrTotalPyroPower;
	public static float mrTotalJetPower;
	public static int mnNumPTGs_Transitory;
	public static int mnNumPTGs;
	public static int mnNumOreExtractors;
	public static int mnNumOreExtractors_Transitory;
	public static int mnNumOreExtractors_With_Issues;
	public static int mnNumOreExtractors_With_Issues_Transitory;

	public static int mnBarsThisMin;
	public static int mnBarsLastMin;
	public static float mrPowerLastMin;
	public static int mnOresLastMin;
	public static int mnCoalBurned;
    
  /// <summary>
  /// Bumps both the lifetime total and the bucket for the current minute.
  /// </summary>
  public static void BarSmelted()
    {
        mnTotalBars++;
        mnBarsThisMin++;
    }
    

    /// <summary>
    /// The same amount goes into the minute bucket (rolled by Update) and the tick bucket (rolled
    /// by LowFrequencyUpdate). Each reset clears only its own bucket.
    /// </summary>
    public static void PowerGenerated( float lrPower )
    {
        mrPowerThisMin += lrPower;
        mrPowerThisTick += lrPower;
    }
    
    
    public static void AddOre( int lnAmount )
    {
        mnTotalOre += lnAmount;
        mnOresThisMin += lnAmount;
    }

    /// <summary>
    /// Starting at 30 makes the first roll happen 30 seconds after load and each later one 60
    /// seconds apart.
    /// </summary>
    private float mrMinuteLeft = 30;
    /// <summary>
    /// LeaveWorld(bool) sets this, and the UnloadingWorld branch reads it to decide whether to quit
    /// the application.
    /// </summary>
    private bool mbDoExit = false;
    /// <summary>
    /// Advanced only on the server, and only while the state is LeavingWorld. It is compared
    /// against LEAVING_WAIT_TIME.
    /// </summary>
    public float mrLeavingTimer = 0;

    [HideInInspector]
	public ConcurrentQueue<Player> mPlayerSpawnQueue;
	
	[HideInInspector]
	public ConcurrentQueue<Player> mPlayerDropQueue;

    [HideInInspector]
    public IntroManager mIntroManager;
    
    public static bool mbPaused = false;
    

	void Start()
	{
		Debug.Log( "********************** GAME MANAGER STARTUP **********************" );
		
		// A fixed seed makes mRand give the same sequence of numbers on every run.
		mRand = new System.Random(150276);
		instance = this;
		
		time = Time.time;
		mPrefabHolder = GameObject.Find("_Game").GetComponent<PrefabHolder>();
		
		mMobHolder = GameObject.Find( "_Mobs");
		mPlayerJoinEffect = GameObject.Find("NetworkPlayerJoin");
		mPlayerJoinEffectLinger = GameObject.Find("NetworkPlayerLinger");
		mPlayerLeaveEffect = GameObject.Find("NetworkPlayerLeave");

        mInjectionManager = new InjectionManager();
				
		mLFThread = new LowFrequencyThread();
        mFluidSim = new FluidManager();

        gameObject.AddComponent<GlobalWaterShaderControl>();
    		
        gameObject.AddComponent<ThreadWatchDog>();
        
        if( WorldScript.meGameMode == eGameMode.eSurvival )
        {
        	gameObject.AddComponent<SurvivalWeatherManager>();
        }
        else
        {
        	// Disable missile effect.
        	Destroy( gameObject.GetComponentInChildren<MissileEffectManager>().gameObject );
        }
        
        if( NetworkPlayerSkin.NUM_SKINS == -1 )
        {
        	Debug.LogError( "Error, skins have not been configured - was the prefab deactivated?" );
        }
        // The prefab is kept inactive so that each clone starts inactive. SpawnPlayerObject
        // activates a clone only after positioning it.
        networkPlayerPrefab.SetActive(false);

    	// The queues are created last in Start. UpdatePlayerObjects logs an error whenever either
    	// queue is still null.
    	mPlayerSpawnQueue = new ConcurrentQueue<Player>();
		mPlayerDropQueue = new ConcurrentQueue<Player>();
    }
    
    
    /// <summary>
    /// Sends the text to the network chat under the local player's ID and name, so it assumes
    /// WorldScript.mLocalPlayer is set.
    /// </summary>
    public static void DoEasyChat( string inputString )
    {
    	ChatLine a = new ChatLine();
    	a.mType = ChatLine.Type.Normal;
    	a.mPlayer = WorldScript.mLocalPlayer.mnID;
    	a.mPlayerName = WorldScript.mLocalPlayer.mUserName;		
        a.mText = inputString;
    	a.mTimeStamp = Time.time;
    	NetworkManager.instance.QueueChatMessage( a );
    }
    
    
    /// <summary>
    /// Silently drops the text until GameState.GameStarted is true. The message goes straight into
    /// the chat panel's queue, and its timestamp is measured on ChatPanelScript's clock rather than
    /// Time.time.
    /// </summary>
    public static void DoLocalChat( string inputString )	// Only show it for me, 4 seconds
    {
        if ( !GameState.GameStarted )
        {
            return;
        }

    	ChatLine a = new ChatLine();
    	a.mType = ChatLine.Type.Normal;
    	a.mPlayer = WorldScript.mLocalPlayer.mnID;
    	a.mPlayerName = WorldScript.mLocalPlayer.mUserName;		
        a.mText = inputString;
    	a.mTimeStamp = ChatPanelScript.mrTime + 4;
    	ChatPanelScript.mNewChat.Enqueue( a );
    }
    
    
    
    /// <summary>
    /// Acts only from LoadingWorld or Playing, so a second call made while already leaving does
    /// nothing. Unlike the static overload, it does not reset the worker threads' completion flags.
    /// </summary>
    public void LeaveWorld( bool doExit )
    {
    	// Do leaving time.
    	if( GameState.State == GameStateEnum.LoadingWorld ||
    	    GameState.State == GameStateEnum.Playing )
    	{
    		Debug.Log( "Leaving world" );
    		
    		if( WorldScript.mbIsServer )
    		{
	    		// Mark last known position.
	    		Player lPlayer = WorldScript.mLocalPlayer;
	    		if( lPlayer != null )
	    		{
	    			lPlayer.mPersistentState.MarkDirty();
	    		}
    		}
	
	    	mbDoExit = doExit;
	    	GameState.State = GameStateEnum.LeavingWorld;
	    		
    		if( WorldScript.mbIsServer )
    		{
	    		if( PersistentSettings.mbHeadlessServer )
		        {
		        	ServerConsole.SendGlobalMessage( "Server Closing!" );
		        	Thread.Sleep( 50 );
		        }
	    		
	    		// Kick threads.
	    		SegmentManagerThread.instance.KickThread();
	    		// On the server, the segment, disk and node worker threads are kicked after the
	    		// state has already been switched to LeavingWorld.
	    		WorldScript.instance.mDiskThread.KickDiskThread();
	    		WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
    		}
    		else
    		{
                // A client does no saving here and only announces its departure through network
                // chat.
                ChatLine lNewLine = new ChatLine();
                lNewLine.mType = ChatLine.Type.Normal;
                lNewLine.mPlayer = WorldScript.mLocalPlayer.mnID;
                lNewLine.mPlayerName = WorldScript.mLocalPlayer.mUserName;
                lNewLine.mText = "Leaving the game!";
                lNewLine.mTimeStamp = Time.time;
                NetworkManager.instance.QueueChatMessage(lNewLine);
    		}
    	}
    }

    void Update()
    {
    	time = Time.time;
    
		// Example: if mrMinuteLeft drops to -0.02, the counters roll and it becomes 59.98. Adding
		// 60 instead of resetting carries the overshoot over, so the rolls do not drift.
		mrMinuteLeft -= Time.deltaTime;
		if( mrMinuteLeft <= 0 )
		{
		    mnTotalCoalBurnedInLastMinute = mnTotalCoalBurnedInCurrentMinute;
            mnTotalCoalBurnedInCurrentMinute = 0;
			mnBarsLastMin = mnBarsThisMin;
			mrPowerLastMin = mrPowerThisMin;
			mnOresLastMin = mnOresThisMin;
			// mrTotalPowerGeneratedMin is a running sum of every completed minute's power.
			mrTotalPowerGeneratedMin += mrPowerThisMin;
			
			mnBarsThisMin = 0;
			mrPowerThisMin = 0;
			mnOresThisMin = 0;
			mrMinuteLeft += 60;
		}
		
	    UpdateState();
    }
    
    
    /// <summary>
    /// Drives the leave sequence one frame at a time: Playing or LoadingWorld, then LeavingWorld,
    /// then UnloadingWorld. It also keeps draining the player queues in every one of these states.
    /// </summary>
    private void UpdateState()
    {
    	if( GameState.State == GameStateEnum.LoadingWorld ||
    	    GameState.State == GameStateEnum.Playing )
    	{
    		UpdatePlayerObjects();
			UpdatePlayers();
    		
    		if( mIntroManager != null )
    		{
    			mIntroManager.UnityUpdate();
    		}
    	}
    	else if( GameState.State == GameStateEnum.LeavingWorld )  
    	{
    	    // Checking activeSelf first means the exit panel is shown only on the first frame of
    	    // LeavingWorld.
    	    if( !UIManager.instance.mExitPanel.gameObject.activeSelf )
    	    {
    	        UIManager.instance.mExitPanel.Show();
    	    }
    	    	
    		UpdatePlayerObjects();
    		
    		if( WorldScript.mbIsServer )
    		{
    			mrLeavingTimer += Time.deltaTime;
    			// The server leaves only when the timer has passed LEAVING_WAIT_TIME and the
    			// segment, disk and node worker threads have all set their completion flags.
    			if( mrLeavingTimer > LEAVING_WAIT_TIME &&
    			    SegmentManagerThread.mbLeavingComplete && 
    			    DiskThread.mbLeavingComplete &&
    			    NodeWorkerThread.mbLeavingComplete )
    			{
    				GameState.State = GameStateEnum.UnloadingWorld;
    				Debug.LogWarning( "Server going to UnloadingWorld" );
    			}
    		}
    		else
    		{
    			// A client has no worker threads to wait for, so it moves on the very next frame.
    			GameState.State = GameStateEnum.UnloadingWorld;
    			Debug.LogWarning( "Client going to UnloadingWorld" );
    		}
    	}
    	else if( GameState.State == GameStateEnum.UnloadingWorld )
    	{
    		// No state change happens here, so this branch runs again on every frame for as long
    		// as the state stays UnloadingWorld.
    		WorldScript.instance.ShutDown();
    		UpdatePlayerObjects();
    		PersistentSettings.SelectedWorld = null;
    		
    		if( mbDoExit )
    		{
    			Debug.Log( "Exiting Game, Bye!" );
    			Application.Quit();
    		}
    	}
    }
    
    
    private void UpdatePlayers()
    {
	   	if(	WorldScript.mbHasPlayer && WorldScript.instance.localPlayerInstance != null )
    	{				
    		if( WorldScript.mLocalPlayer != null )
    		{
				WorldScript.mLocalPlayer.UnityUpdate();
    		}
    		else
    		{
    			UnityEngine.Debug.Log( "No player!" );
    		}
    	}
    }
    
    
    /// <summary>
    /// Spawns are handled before drops. A player queued in both is therefore created and then
    /// destroyed within the same frame. Each loop ends when the count reaches zero or TryDequeue
    /// fails.
    /// </summary>
    private void UpdatePlayerObjects()
    {
    	if( mPlayerSpawnQueue == null )
		{
    		UnityEngine.Debug.LogError( "Error, mPlayerSpawnQueue was null in UpdatePlayerObjects" );
    	}
    	
    	if( mPlayerDropQueue == null )
		{
    		UnityEngine.Debug.LogError( "Error, mPlayerDropQueue was null in UpdatePlayerObjects" );
    	}

		if( mPlayerSpawnQueue.Count > 0 )
		{
			while( mPlayerSpawnQueue.Count > 0 )
			{
				Player nextPlayerToSpawn;
				if( !mPlayerSpawnQueue.TryDequeue( out nextPlayerToSpawn ) )
				{
					break;
				}
				
				if( nextPlayerToSpawn == null )
				{
					UnityEngine.Debug.LogError( "Error, UpdatePlayerObjects dequeued NULL Spawn player!" );
				}
				
				// A null entry is still passed on, and SpawnPlayerObject replaces it with a
				// placeholder player.
				SpawnPlayerObject( nextPlayerToSpawn );
			}
		}
		
		if( mPlayerDropQueue.Count > 0 )
		{
			while( mPlayerDropQueue.Count > 0 )
			{
				Player nextPlayerToDrop;
				if( !mPlayerDropQueue.TryDequeue( out nextPlayerToDrop ) )
				{
					break;
				}
				
				if( nextPlayerToDrop == null )
				{
					UnityEngine.Debug.LogError( "Error, UpdatePlayerObjects dequeued NULL Drop player!" );
				}
				
				DropPlayerObject( nextPlayerToDrop );
			}
		}
    }
    
	
	public void SpawnPlayerObject( Player player )
    {
		// Requests dequeued before the local player has spawned are discarded here, not put back
		// in the queue.
		if(!GameState.PlayerSpawned)
		{
			UnityEngine.Debug.Log( "Failed to spawn player object, no frustrum!" );
			return;
		}
		
		if( player == null )
		{
			UnityEngine.Debug.LogError( "Error, player missing from SpawnPlayerObject" );
			// The placeholder player stands at WorldScript.mDefaultOffset on all three axes and
			// faces Vector3.forward.
			player = new Player();
			player.mnWorldX = WorldScript.mDefaultOffset;
			player.mnWorldY = WorldScript.mDefaultOffset;
			player.mnWorldZ = WorldScript.mDefaultOffset;
			player.mForward = Vector3.forward;
		}
		
		// The frustrum converts the player's world coordinates into the Unity-space position where
		// the clone is placed.
		Vector3 loc = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity( player.mnWorldX, player.mnWorldY, player.mnWorldZ );

		GameObject playerGameObject = (GameObject) GameObject.Instantiate( networkPlayerPrefab, loc, Quaternion.identity );
		
		if( playerGameObject == null )
		{
			UnityEngine.Debug.Log( "Failed to spawn player object in scene" );
			return;
		}
		playerGameObject.SetActive( true );
   		mPlayerJoinEffect.transform.position = loc;
   		mPlayerJoinEffect.GetComponent<ParticleSystem>().Emit(500);
   		mPlayerJoinEffect.GetComponent<LightFadeIntensity>().Reset( 8f );
   		mPlayerJoinEffectLinger.transform.position = loc;
   		mPlayerJoinEffectLinger.GetComponent<ParticleSystem>().Emit(250);
		// Marks the player as owning an avatar and links the clone's script back to the player.
		// DropPlayerObject relies on the flag and the reference set here.
		player.mbHasGameObject = true;
		player.mGameObject = playerGameObject;
		
		NetworkPlayerScript playerNetworkScript = playerGameObject.GetComponent<NetworkPlayerScript>();
        playerNetworkScript.mPlayer = player;
    }
    
    
    /// <summary>
    /// Players that never got an avatar are skipped.
    /// </summary>
    private void DropPlayerObject( Player player )
    {
    	{
            if (!player.mbHasGameObject)
            {
                return;
            }
    		Debug.LogWarning( "Dropping player object for player" + player.mUserName );
			// DestroyImmediate removes the object at once, and then the reference and flag are
			// cleared. A second drop for the same player therefore returns early.
			DestroyImmediate( player.mGameObject );
    		player.mGameObject = null;
    		player.mbHasGameObject = false;
    	}
    }
    
    
    /// <summary>
    /// Rolls the survival power tick and adds to the simulated time and the hosted server time,
    /// both using LowFrequencyThread.mrPreviousUpdateTimeStep. It then runs any requested entity
    /// check, refreshes the HUD segment statistics, and updates the local and remote players.
    /// </summary>
    public void LowFrequencyUpdate()
    {
    	if( WorldScript.meGameMode == eGameMode.eSurvival )
		{
			// HACK!  Port from power manager.
			mrPowerLastTick = mrPowerThisTick;
			mrPowerThisTick = 0;
			mrTotalPowerGenerated += mrPowerLastTick;
    		mrTotalTimeSimulated += LowFrequencyThread.mrPreviousUpdateTimeStep;
		}
		if( WorldScript.mbIsServer )
    	{
    		if( NetworkManager.mbHostingServer )
    		{
    			mrTotalServerTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
    		}
    	}
    	
    	if( mbDoFullEntityCheck )
    	{
    		// The flag is cleared before the check runs, so a request made while the check is
    		// running survives until the next call.
    		mbDoFullEntityCheck = false;
    		WorldScript.instance.mSegmentUpdater.FullSegmentEntityCheck();
    	}
    	
    	// Runs when mnThreadedUpdates is 0, 10, 20 and so on, so the HUD segment statistics
    	// refresh on one call in every ten.
    	if( LowFrequencyThread.mnThreadedUpdates % 10 == 0 )
		{
			UpdateSegmentInfo();
		}
    	
       	if( mIntroManager != null )
		{
			mIntroManager.LowFrequencyUpdate();
		}
       	
	    	if( WorldScript.mLocalPlayer != null && GameState.PlayerSpawned )
	    	{
		    	WorldScript.mLocalPlayer.LowFrequencyUpdate();
	    	}
	        
	        // Update all of the players.
	        if( NetworkManager.mbHostingServer)
	        {
	        	List<NetworkServerConnection> connections = NetworkManager.instance.mServerThread.GetConnections();
	        	// On a host, this count includes every connection, even ones not yet in the
	        	// Playing state. Only Playing connections that have a player get updated.
	        	mnCurrentTotalPlayers = connections.Count;
	        	
	        	for( int i = 0; i < mnCurrentTotalPlayers; i++ )
	        	{
	        		NetworkServerConnection nst = connections[i];
	        		if( nst.mPlayer != null && nst.mState == eNetworkConnectionState.Playing )
	        		{
		        		nst.mPlayer.LowFrequencyUpdate();
	        		}
	        	}
	        }
	        else if( !WorldScript.mbIsServer && NetworkManager.mbClientRunning )
	        {
	        	int playerCount = 0;
	        	// If enumerating mOtherPlayers throws, the exception is logged and
	        	// mnCurrentTotalPlayers holds only the players counted before it.
	        	try
	        	{
		            foreach( Player value in NetworkManager.instance.mClientThread.mOtherPlayers.Values )
		            {
						playerCount++;
						value.LowFrequencyUpdate();
		            }
	        	}
	        	catch(Exception in_e)
	        	{
	        		UnityEngine.Debug.LogWarning( "GameManager LF update: " + in_e.Message + "." + in_e.StackTrace );
	        	}
	            
	            mnCurrentTotalPlayers = playerCount;
	        }
    }
    
    
    /// <summary>
    /// Each worker is cleaned up and then set to null, so calling this again skips anything already
    /// cleaned.
    /// </summary>
    public void CleanUp()
    {
    	if( mLFThread != null )
    	{
    		mLFThread.CleanUp();
    		mLFThread = null;
    	}
    	if (mFluidSim != null)
        {
            mFluidSim.CleanUp();
            mFluidSim = null;
        }
    }
    
    
    /// <summary>
    /// Null slots count toward the total but are neither ready nor queued. A segment is ready only
    /// once its initial generation is complete and it is not waiting for a game object. Example:
    /// one null slot, one generated segment without faces, and one generated segment with faces but
    /// no game object give total 3, ready 1, graphics queue 1.
    /// </summary>
    private void UpdateSegmentInfo()
	{
		try
		{
			if( WorldScript.instance.mPlayerFrustrum != null )
			{
				int lnTotalFrustrumSegments = WorldScript.instance.mPlayerFrustrum.maSegments.Length;
				int numStillWaiting = 0;
				int lnSegmentGraphicsQueue = 0;
				
				for( int i = 0; i < lnTotalFrustrumSegments; i++ )
				{
					bool lbReady = true;
					Segment lSegment = WorldScript.instance.mPlayerFrustrum.maSegments[i];
					
					if( lSegment == null )
					{
						continue;
					}
					
					if( !lSegment.mbInitialGenerationComplete )
					{
						lbReady = false;
					}
					
					if( lSegment.mbHasFaces &&
					     !lSegment.mbHasGameObject )
					{
						lbReady = false;
						lnSegmentGraphicsQueue++;
					}
					
					if( lbReady )
					{
						numStillWaiting++;
					}
				}
				
				HUDManager.mnSegmentGraphicsQueue = lnSegmentGraphicsQueue;
				HUDManager.mnTotalSegments = lnTotalFrustrumSegments;
				HUDManager.mnReadySegments = numStillWaiting;
			}
		}
		catch( System.Exception )
		{
			Debug.Log( "Warning, segment went null during frustrum bake calc!" );
		}
	}
	
	
	/// <summary>
	/// Each segment is counted only under its master frustrum, so a segment listed by several
	/// frustrums is counted once. If one frustrum throws, the rest of that frustrum is skipped and
	/// the loop moves on to the next one.
	/// </summary>
	private int UpdateEntityInfo()
	{
		HUDManager.mnLiveEntities = 0;
		HUDManager.mnSegmentsWithEntities = 0;
		int lnHUDUpdateValue = 0;
		
		if( SegmentManagerThread.instance == null )
		{
			return 0;
		}
		
		if( SegmentManagerThread.instance.mWorldFrustrums == null )
		{
			return 0;
		}
		
		for( int i = 0; i < SegmentManagerThread.instance.mWorldFrustrums.Count; i++ )
		{
			try
			{
				WorldFrustrum wf = SegmentManagerThread.instance.mWorldFrustrums[i];
				for( int j = 0; j < wf.maSegments.Length; j++ )
				{
					Segment lSegment = wf.maSegments[j];

					if( lSegment == null               ||
						!lSegment.mbInitialGenerationComplete ||
						lSegment.mbIsEmpty             ||
						lSegment.mbDestroyed )
					{
						continue;
					}	
					
					if( lSegment.mMasterFrustrum != wf )
					{
						continue;
					}
					
					lnHUDUpdateValue += CountSegmentEntityInfo( lSegment );
				}
			}
			catch( System.Exception )
			{}
		}
		
		for( int i = 0; i < SegmentManagerThread.instance.mMachineFrustrums.Count; i++ )
		{
			try
			{
				MachineFrustrum machineFrustrum = SegmentManagerThread.instance.mMachineFrustrums[i];
				
				for( int j = 0; j < machineFrustrum.mSegments.Count; j++ )
				{
					Segment lSegment = machineFrustrum.mSegments[j];

					if( lSegment == null               ||
						!lSegment.mbInitialGenerationComplete ||
						lSegment.mbIsEmpty             ||
						lSegment.mbDestroyed )
					{
						continue;
					}
					
					if( lSegment.mMasterFrustrum != machineFrustrum )
					{
						continue;
					}

lnHUDUpdateValue += CountSegmentEntityInfo( lSegment );
				}
			}
			catch( System.Exception )
			{
			}
		}
		
		return lnHUDUpdateValue;
	}
	
	/// <summary>
	/// Example: entity lists holding 2, 0, null and 3 entries add 5 to mnLiveEntities and add 1 to
	/// mnSegmentsWithEntities.
	/// </summary>
	private int CountSegmentEntityInfo( Segment segment )
	{
		int lnHUDUpdateValue = 0;
		
		if( segment.mEntities != null )
		{
			bool liveDetected = false;
			for( int k = 0; k < segment.mEntities.Length; k++ )
			{
			    if( segment.mEntities[k] == null )
			    {
			        continue;
			    }

				if( segment.mEntities[k].Count > 0 )
				{
					liveDetected = true;
					HUDManager.mnLiveEntities += segment.mEntities[k].Count;
				}
			}
			
			if( liveDetected )
			{
				HUDManager.mnSegmentsWithEntities++;
			}
		}
		
		return lnHUDUpdateValue;
	}

   	/// <summary>
   	/// Sets the three worker completion flags to false, then enters LeavingWorld with no state
   	/// check, no save and no thread kick. On the server, UpdateState then waits until every flag
   	/// turns true again.
   	/// </summary>
   	public static void LeaveWorld()
	{
	    SegmentManagerThread.mbLeavingComplete = false;
	    NodeWorkerThread.mbLeavingComplete = false;
	    DiskThread.mbLeavingComplete = false;
	    GameState.State = GameStateEnum.LeavingWorld;
	}

	/// <summary>
	/// LowFrequencyUpdate writes this. A host stores its connection count here, and a client stores
	/// how many other players it updated.
	/// </summary>
	public static int mnCurrentTotalPlayers = 0;
}
