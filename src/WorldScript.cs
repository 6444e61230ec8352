/*
 * Drives the game world scene from startup to shutdown. Awake sizes the load and view distances
 * from quality level, process width and RAM, then builds the sub-managers. Update walks
 * WorldLoadState through world selection, disk thread start, player data load, thread start and
 * player spawn, sometimes several stages in one frame, and then runs the per-frame work of the
 * playing world. The static instance, mLocalPlayer, mbIsServer and meGameMode are shared with the
 * rest of the game; the server path owns the segment, disk and terrain threads, which the client
 * path leaves null. The class also offers voxel lookups across loaded frustrums, build-order
 * helpers that queue edits on segments and wake the node worker thread, sphere-shaped explosion
 * and shell generators, and console commands for teleport, paint, kill and spawn setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Lidgren.Network;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class WorldScript : MonoBehaviour
{
    /// <summary>
    /// World coordinates are stored shifted by this value. Logs and the spawn readout subtract it,
    /// and the teleport command adds it to typed coordinates, so typing 0 on an axis maps to
    /// exactly this stored value. SpawnLocalPlayer treats a world spawn that still equals it on all
    /// three axes as not yet chosen.
    /// </summary>
    public const long mDefaultOffset = 4611686017890516992L;
    /// <summary>
    /// True for single player or host, false when this process joins as a client. It is toggled at
    /// the selection screen with C or S. It decides whether this process loads and generates the
    /// world itself or only reads segments through the player frustrum.
    /// </summary>
    public static bool mbIsServer = true;
    /// <summary>
    /// When false, Update skips the player data wait and the sparkle update, and TeleportPlayer
    /// does nothing.
    /// </summary>
    public static bool mbHasPlayer = true;
    public static bool mbDedicated = false;
    /// <summary>
    /// Assigned in Awake. Static helpers such as Teleport, SetSpawn, GetWorldPath and
    /// UpdateWorldPlayedTime reach the scene object through it.
    /// </summary>
    public static WorldScript instance;
    public static GameObject SegmentPrefab;
    public static System.Random random;
    /// <summary>
    /// Radius in segments of the area requested around the player; a segment is 16 voxels wide, per
    /// the snapping and base offset in StartGame. Awake overwrites the inspector default from
    /// quality level, process width and RAM.
    /// </summary>
    public int mnLoadDistance = 15;
    /// <summary>
    /// Every branch in Awake that sets this also gives mnLoadDistance the same value. If no branch
    /// applies, the inspector defaults 15 and 5 stay different, for example at quality 5 on a
    /// 32-bit build in creative mode.
    /// </summary>
    public int mnViewDistance = 5;
    public int maxMemoryBlocks = 9261;
    public int maxOrderBlocks = 200;
    public GameObject segmentPrefab;
    public Camera debugCamera;
    public GameObject localPlayerPrefab;
    /// <summary>
    /// Set when SpawnLocalPlayer instantiates the player prefab. TeleportPlayer, Kill and ShutDown
    /// act through it.
    /// </summary>
    public LocalPlayerScript localPlayerInstance;    
    /// <summary>
    /// The local Player data object. The host builds it in StartLoadingPlayerData; a client takes
    /// it from the network client thread in ObtainNetworkPlayerData. StartGame attaches it to the
    /// frustrum on the server, and ShutDown nulls it after cleanup.
    /// </summary>
    public static Player mLocalPlayer;
    /// <summary>
    /// Pet instance created in SpawnLocalPlayer; meGameMode chooses the creative or the survival
    /// prefab.
    /// </summary>
    [HideInInspector]
    public GameObject mPlayerPet;
    public GameObject mPlayerPetPrefab;
    public GameObject mPlayerPetPrefabSurvival;
    /// <summary>
    /// Marker instantiated once in SpawnLocalPlayer. UpdateSparkly moves it onto the segment the
    /// terrain thread is generating.
    /// </summary>
    public GameObject sparklyPrefab;
    public GameObject sparklyInstance;
    public GameObject testObject;
    Vector3? testObjectPos;
    /// <summary>
    /// Worlds read from disk during the LoadWorlds stage, null entries included. On the server,
    /// SetWorldDirFromIndex picks a directory from this array by index before it falls back to its
    /// fixed list.
    /// </summary>
    WorldData[] mTScreenWorlds;
    public ParticleSystem workshopParticles;
    public GameObject dynamicCustomPrefab;
    public StructureDetectionScript mStructureDetectionScript;
    /// <summary>
    /// Entry position shared with mbSpawnExactly. StartGame fills it from saved player settings, or
    /// ObtainNetworkPlayerData fills it from the server. The SpawnPlayer stage and SpawnLocalPlayer
    /// read it to try the exact position before searching for a spawn.
    /// </summary>
    long mnEnterPosX;
    long mnEnterPosY;
    long mnEnterPosZ;
    bool mbSpawnExactly;
    /// <summary>
    /// Frustrum centred on the local player. The server requests it from the segment manager in
    /// StartGame; a client takes it from the network player. Client segment lookups, world-to-Unity
    /// coordinate conversion and spawning all go through it.
    /// </summary>
    [HideInInspector]
    public WorldFrustrum mPlayerFrustrum;
    /// <summary>
    /// Created and started only in StartGame, and only on the server.
    /// </summary>
    [HideInInspector]
    public SegmentManagerThread mSegmentManagerThread;
    /// <summary>
    /// Created in the StartDiskThread stage, on the server only. It also holds the managed world
    /// settings file.
    /// </summary>
    [HideInInspector]
    public DiskThread mDiskThread;
    [HideInInspector]
    public NodeWorkerThread mNodeWorkerThread;
    [HideInInspector]
    public TerrainGenThread mTerrainGenThread;
    [HideInInspector]
    public SegmentUpdater mSegmentUpdater;
    [HideInInspector]
    public EntityManager mEntityManager;
    [HideInInspector]
    public ItemManager mItemManager;
    [HideInInspector]
    public MobManager mMobManager;
    [HideInInspector]
    public RaycastManager mRaycastManager;
    [HideInInspector]
    public OrderBlockManager mOrderBlockManager;
    [HideInInspector]
    public BuildPermissionScript mBuildPermission;
    [HideInInspector]
    public CraftingManager mCraftingManager;
    [HideInInspector]
    public WorldData mWorldData;
    [HideInInspector]
    public List<Player> mPlayers;
    /// <summary>
    /// Handle returned by RegisterManagedFile, with WriteWorldSettings and ReadWorldSettings as its
    /// callbacks. It stays null on clients, so SaveWorldSettings does nothing there.
    /// </summary>
    IFCFileHandler mWorldSettingsFile;
    public static bool Is64Bit;
    /// <summary>
    /// Static, so the Awake of any second WorldScript logs an error and returns before it touches
    /// instance or any manager.
    /// </summary>
    static bool mbAwoken = false; //serverscene may spawn WorldScript on server, as well as client game. Not both
    /// <summary>
    /// Cleared and set again in every Playing frame, so other code can read the right-shift state
    /// for the current frame only.
    /// </summary>
    public static bool RightShiftPressed;
    /// <summary>
    /// Base of the segment the sparkle last showed. A different base resets mrSparkleTimer; staying
    /// on one base for more than 5 seconds logs a warning.
    /// </summary>
    long mnSparkleX;
    long mnSparkleY;
    long mnSparkleZ;
    float mrSparkleTimer;
    public int NodeRenderVisibilityRate = 120;
    /// <summary>
    /// Update time budget in milliseconds. A longer Update logs a warning once CamDetail reports
    /// more than one second elapsed.
    /// </summary>
    int mnAllowedMS = 60;
    /// <summary>
    /// On the server, Awake replaces this default with the selected world's mode. It picks the
    /// survival distance overrides, the pet prefab and the intro sequence, and Kill only works in
    /// survival.
    /// </summary>
    public static eGameMode meGameMode = eGameMode.eSurvival;
    
    /// <summary>
    /// IntPtr is 8 bytes only in a 64-bit process, so this reports the width of the running process
    /// rather than of the operating system.
    /// </summary>
    public static bool is64Bit()
    {
        if(IntPtr.Size == 8)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Creates everything the load stages in Update rely on: world data, managers and the two
    /// distances. The later stages assume this ran once.
    /// </summary>
    void Awake()
    {
        if (mbAwoken)
        {
            Debug.LogError("Error, WorldScript Awake has been called when already awake on" + gameObject.name);
            return;
        }
        // Set before any other work, so a second instance in the same run stops at the check
        // above.
        mbAwoken = true;

        // Assign persistant data path
        if(PersistentSettings.mPersistentDataPath == null)
        {
            // Filled only when nothing set it earlier, so an existing path is kept.
            PersistentSettings.mPersistentDataPath = Application.persistentDataPath;
        }

        // Setup world data
        if (mbIsServer)
        {
            if(PersistentSettings.SelectedWorld == null)
            {
                Debug.Log("****************************** No world selected from menu **********************************");
            } else
            {
                meGameMode = PersistentSettings.SelectedWorld.meGameMode;
                Debug.Log("Selected a " + meGameMode + " world");
            }
            // Placeholder world with seed 0, name and path "World", and version 2. The
            // WorldSelection stage renames it to the chosen directory when no world exists there,
            // or replaces it with the world loaded from disk.
            mWorldData = new WorldData();
            mWorldData.mnWorldSeed = 0;
            mWorldData.mName = "World";
            mWorldData.mPath = "World";
            mWorldData.mnVersion = 2;
        }
        else
        {
            // Clients hold no WorldData until JoinHost copies it from
            // PersistentSettings.SelectedWorld.
            mWorldData = null;
            SetWorldDirFromIndex(0);//easy way to initialise the client
        }

        // Quality levels 0 to 4 give a distance of quality + 4, so quality 0 gives 4 and quality 4
        // gives 8. Quality 5 and above keep the inspector values here.
        int detail = QualitySettings.GetQualityLevel();
        if (detail < 5) //4 is normal detail, but 5 won't be counted as normal detail
        {
            mnLoadDistance = (detail + 4);
            mnViewDistance = (detail + 4);
        }

        int ram = SystemInfo.systemMemorySize;
        Debug.Log("System has " + ram + " memory");
        // On 64-bit with at least 3200 MB, both distances grow by half with integer division; at
        // quality 2, 6 becomes 6 + 3 = 9. Quality 4 and 5 are then pinned to 16 and 20.
        if(is64Bit())
        {
            Is64Bit = true;
            Debug.Log("Detected 64 bit!");
            if (ram < 3200)
            {
                Debug.Log("Warning! Your computer doesn't have very much ram, we do NOT RECOMMEND high detail settings!");
            }
            else
            {
                mnViewDistance = mnViewDistance + mnViewDistance / 2;
                mnLoadDistance = mnLoadDistance + mnLoadDistance / 2;
                if (detail == 4)
                {
                    mnViewDistance = 16;
                    mnLoadDistance = 16;
                }
                if (detail == 5)
                {
                    mnViewDistance = 20;
                    mnLoadDistance = 20;
                }
            }
        }
        else
        {
            Is64Bit = false;
        }

        // Survival overrides the values above only at the listed quality levels. A 64-bit process
        // gets 3, 8, 12 and 14 at quality 0, 3, 4 and 5; a 32-bit process gets 10 and 12 at
        // quality 4 and 5. Every other level keeps what was computed before.
        if (meGameMode == eGameMode.eSurvival)
        {
            if(Is64Bit)
            {
                if(detail == 0)
                {
                    mnViewDistance = 3;
                    mnLoadDistance = 3;
                }
                if(detail == 3)
                {
                    mnViewDistance = 8;
                    mnLoadDistance = 8;
                }
                if (detail == 4)//normal
                {
                    mnViewDistance = 12;
                    mnLoadDistance = 12;
                }
                if (detail == 5)//high
                {
                    mnViewDistance = 14;
                    mnLoadDistance = 14;
                }
            }
            else
            {
                if (detail == 4)//normal
                {
                    mnViewDistance = 10;
                    mnLoadDistance = 10;
                }
                if (detail == 5)//high
                {
                    mnViewDistance = 12;
                    mnLoadDistance = 12;
                }
            }
        }

        Debug.Log("Intialising with a Draw distance of " + mnViewDistance + " and a load distance of " + mnLoadDistance);
        
        // Assigned after the distances are final and before the managers below are constructed, so
        // those constructors can already reach WorldScript.instance.
        instance = this;
        PersistentSettings.PersistentInit();

        SegmentPrefab = segmentPrefab;

        mOrderBlockManager = new OrderBlockManager(maxOrderBlocks);
        mPlayers = new List<Player>(16);
        
        // Calculate memory usage
        int loadDiameter = ((mnLoadDistance * 2) + 1);
        // This estimate is only logged. Each segment holds 16x16x16 = 4096 cubes, counted at 2
        // bytes plus the marshalled size of CubeData. With load distance 5 the diameter is 11
        // segments, giving 4096 * 1331 = 5,451,776 cubes.
        int loadDiameterCubed = (16 * 16 * 16) * loadDiameter * loadDiameter * loadDiameter;
        int frustrumUsageBytes = (loadDiameterCubed * (2 + Marshal.SizeOf(typeof(CubeData))));
        Debug.Log("Load distance uses approx " + frustrumUsageBytes + " bytes per frustrum");

        // Integer division truncates, so usage under 1 MB logs as 0 Megs.
        int frustrumUsageKilos = frustrumUsageBytes / 1024;
        int frustrumUsageMegs = frustrumUsageKilos / 1024;
        Debug.Log("Load distance uses approx " + frustrumUsageMegs + " Megs per frustrum");

        mSegmentUpdater = new SegmentUpdater();

        //Create some sub-managers
        mEntityManager = new EntityManager();
        CustomObjectManager.Instantiate();
        mStructureDetectionScript = new StructureDetectionScript();

        mItemManager = new ItemManager();
        mMobManager = new MobManager();
        mBuildPermission = new BuildPermissionScript();
        mCraftingManager = new CraftingManager();
    }

    /// <summary>
    /// Runs after every Awake. It marks the game as playing, locks the cursor and deactivates the
    /// survival pet prefab object; SpawnLocalPlayer explicitly activates each pet instance it
    /// creates.
    /// </summary>
    void Start()
    {
        WorldLoadState.NotifyStartingScene();
        GameState.State = GameStateEnum.Playing;
        Screen.lockCursor = true;

        UIManager.AddUIRules("Weapon", UIRules.None);

        mPlayerPetPrefabSurvival.SetActive(false);
    }

    /// <summary>
    /// Sets DiskArchiver.DEBUG_WORLD_DIR. The server uses it as the world directory to read or
    /// create; ConnectToServerFromTScreen passes it to NetworkManager as the server command. An
    /// index with no matching branch leaves the value unchanged.
    /// </summary>
    void SetWorldDirFromIndex( int lnIndex )
    {
        if(mbIsServer)
        {
            // Worlds found on disk take priority, and the fixed list is used only past their
            // count. With three worlds on disk, index 3 selects the fourth fixed name.
            if (lnIndex < mTScreenWorlds.Length)
            {
                if (mTScreenWorlds[lnIndex] == null)
                {
                    Debug.LogError("Error, mTScreenWorlds " + lnIndex + " was null!");
                }
                DiskArchiver.DEBUG_WORLD_DIR = mTScreenWorlds[lnIndex].mPath;
            } else //Legacy back up code
            {
                // Choose which world to generate
                if (lnIndex == 0)
                    DiskArchiver.DEBUG_WORLD_DIR = "World";

                if (lnIndex == 1)
                    DiskArchiver.DEBUG_WORLD_DIR = "Happyville";

                if (lnIndex == 2)
                    DiskArchiver.DEBUG_WORLD_DIR = "Blockland";

                if (lnIndex == 3)
                    DiskArchiver.DEBUG_WORLD_DIR = "Voxton";

                if (lnIndex == 4)
                    DiskArchiver.DEBUG_WORLD_DIR = "Cubeford";

                if (lnIndex == 5)
                    DiskArchiver.DEBUG_WORLD_DIR = "Hexahedronland";

                if (lnIndex == 6)
                    DiskArchiver.DEBUG_WORLD_DIR = "My First Fortress";

                if (lnIndex == 7)
                    DiskArchiver.DEBUG_WORLD_DIR = "Coalville";

                if (lnIndex == 8)
                    DiskArchiver.DEBUG_WORLD_DIR = "DeepTown";

                if (lnIndex == 9)
                    DiskArchiver.DEBUG_WORLD_DIR = "Robin's World";
            }
        } else
        {
            //The following codes are actually IP addresses for this version only!
            if (lnIndex == 0)
                DiskArchiver.DEBUG_WORLD_DIR = "192.168.1.4";

            if (lnIndex == 1)
                DiskArchiver.DEBUG_WORLD_DIR = "192.168.1.10";

            if (lnIndex == 2)
                DiskArchiver.DEBUG_WORLD_DIR = "192.168.1.2";

            if (lnIndex == 3)
                DiskArchiver.DEBUG_WORLD_DIR = "10.1.1.10";

            if (lnIndex == 4)
                DiskArchiver.DEBUG_WORLD_DIR = "192.168.1.7";

            if (lnIndex == 5)
                DiskArchiver.DEBUG_WORLD_DIR = "192.168.1.6";

            if (lnIndex == 6)
                DiskArchiver.DEBUG_WORLD_DIR = "203.0.113.10";

            if (lnIndex == 7)
                DiskArchiver.DEBUG_WORLD_DIR = "192.168.1.10";
            if (lnIndex == 8)
                DiskArchiver.DEBUG_WORLD_DIR = "192.168.1.10";
            if (lnIndex == 9)
                DiskArchiver.DEBUG_WORLD_DIR = "203.0.113.20";
        }
    }

    /// <summary>
    /// Times only the Playing-state work in Update. The largest value seen is kept in
    /// HUDManager.mrMaxUpdateTime.
    /// </summary>
    Stopwatch mWatch = new Stopwatch();
    /// <summary>
    /// Count of Update calls. The headless server uses it to wait 60 frames and to print conversion
    /// progress every 25.
    /// </summary>
    int mnUpdates = 0;
    /// <summary>
    /// Times the whole of Update for the slow-frame warning at its end.
    /// </summary>
    Stopwatch mUpdateWatch;

    /// <summary>
    /// Each stage below reads WorldLoadState.State afresh, and the Notify calls advance it. Several
    /// stages can therefore complete in one frame, and these blocks are ordered to match the load
    /// stages. Stages that wait, such as the player data load and the spawn, simply check again on
    /// the next frame.
    /// </summary>
    void Update()
    {
        if (mUpdateWatch == null) //Allows use to use update watch immediately after update has been called
        {
            mUpdateWatch = new Stopwatch();
        }
        mUpdateWatch.Reset();
        mUpdateWatch.Start();

        // Load stages run only until the state reaches Playing; the Playing block after them then
        // runs in that same frame.
        if (WorldLoadState.State != WorldLoadStateEnum.Playing)
        {
            //READ AVAILABLE WORLDS
            if (WorldLoadState.State == WorldLoadStateEnum.WaitingForSceneToLoad)
            {
                WorldLoadState.NotifySceneLoaded();
            }
            if (WorldLoadState.State == WorldLoadStateEnum.LoadWorlds)
            {
                // Null entries are skipped only when logging; the array is stored exactly as read,
                // nulls included.
                WorldData[] lWorlds = DiskWorld.ReadAvailableWorlds();
                Debug.Log("Read " + lWorlds.Length + " worlds");

                foreach (WorldData wd in lWorlds)
                {
                    if (wd == null)
                    {
                        continue;
                    }
                    Debug.Log("World: " + wd.mPath);
                }

                mTScreenWorlds = lWorlds;
                WorldLoadState.NotifyWorldsLoaded();
            }

            // Keys are ignored while HUDManager.mbEnteringURL reports that text entry is in
            // progress.
            if (WorldLoadState.State == WorldLoadStateEnum.WorldSelection && HUDManager.mbEnteringURL == false)
            {
                if (mbIsServer == false)
                {
                    if (Input.GetKeyDown(KeyCode.U))
                    {
                        HUDManager.StartEdit();
                    }
                }

                if (Input.GetKeyDown(KeyCode.C) || Input.GetKeyDown(KeyCode.S)) //change mode, for testing only at this point
                {
                    // Flipping the role re-runs SetWorldDirFromIndex(0), so the directory string
                    // comes from the list that belongs to the new role.
                    mbIsServer = !mbIsServer;
                    SetWorldDirFromIndex(0);//easy way to init the client with the first ip, useful for quick testing
                }

                // T is tested with GetKey, so holding it counts; Space is tested with GetKeyDown,
                // so only a fresh press counts.
                if (Input.GetKey(KeyCode.T) || Input.GetKeyDown(KeyCode.Space))
                {
                    Debug.Log("Starting game and locking cursor!");
                    Screen.lockCursor = true;

                    // Read or create world data
                    if (mbIsServer)
                    {
                        // The server looks for an existing world under the worlds directory with
                        // the chosen name. A null result means no world exists there yet.
                        string worldPath = DiskWorld.GetWorldsDir() + Path.DirectorySeparatorChar + DiskArchiver.DEBUG_WORLD_DIR;

                        WorldData loadedWorld = DiskWorld.ReadWorldDataDir(worldPath);

                        // A new world keeps the Awake placeholder but takes the chosen directory
                        // as its name and path. Intro and tutorial are marked not done, so
                        // SpawnLocalPlayer starts the intro in survival.
                        if (loadedWorld == null)
                        { //No world previous world to be found! Start new world and init some defaults
                            mWorldData.mName = DiskArchiver.DEBUG_WORLD_DIR;
                            mWorldData.mPath = DiskArchiver.DEBUG_WORLD_DIR;
                            mWorldData.mbIntroCompleted = false;
                            mWorldData.mbTutorialCompleted = false;
                        }
                        else
                        {
                            mWorldData = loadedWorld;
                        }
                    }

                    // Clients also advance from this point; WorldLoadState decides their next
                    // stage.
                    WorldLoadState.NotifyWorldSelected();
                }

                // F1 to F10 select indices 0 to 9 for the next start.
                if (Input.GetKeyDown(KeyCode.F1) == true)
                {
                    SetWorldDirFromIndex(0);
                }
                if (Input.GetKeyDown(KeyCode.F2) == true)
                {
                    SetWorldDirFromIndex(1);
                }
                if (Input.GetKeyDown(KeyCode.F3) == true)
                {
                    SetWorldDirFromIndex(2);
                }
                if (Input.GetKeyDown(KeyCode.F4) == true)
                {
                    SetWorldDirFromIndex(3);
                }
                if (Input.GetKeyDown(KeyCode.F5) == true)
                {
                    SetWorldDirFromIndex(4);
                }
                if (Input.GetKeyDown(KeyCode.F6) == true)
                {
                    SetWorldDirFromIndex(5);
                }
                if (Input.GetKeyDown(KeyCode.F7) == true)
                {
                    SetWorldDirFromIndex(6);
                }
                if (Input.GetKeyDown(KeyCode.F8) == true)
                {
                    SetWorldDirFromIndex(7);
                }
                if (Input.GetKeyDown(KeyCode.F9) == true)
                {
                    SetWorldDirFromIndex(8);
                }
                if (Input.GetKeyDown(KeyCode.F10) == true)
                {
                    SetWorldDirFromIndex(9);
                }
            }

            //SPIN UP THREADS AND CREATE SEGMENTS
            if (WorldLoadState.State == WorldLoadStateEnum.StartDiskThread)
            {
                if (mbIsServer)
                {
                    // A world picked in the front end replaces whatever was chosen on the
                    // selection screen.
                    if (PersistentSettings.CameFromFrontEnd)
                    {
                        mWorldData = PersistentSettings.SelectedWorld;
                    }

                    // The disk thread and settings file are created only once. Reaching this stage
                    // with a thread already present only notifies.
                    if (mDiskThread == null)
                    {
                        // All disk will start from world dir
                        mDiskThread = new DiskThread(mWorldData);
                        mDiskThread.Start();

                        // The settings file sits at worlds dir / world path / settings file name.
                        // The disk thread is given WriteWorldSettings and ReadWorldSettings as its
                        // writer and reader.
                        string worldSettingsFilename = DiskWorld.GetWorldsDir() + Path.DirectorySeparatorChar + mWorldData.mPath + Path.DirectorySeparatorChar + DiskArchiver.WORLD_SETTINGS_FILE;
                        mWorldSettingsFile = mDiskThread.RegisterManagedFile(WriteWorldSettings, ReadWorldSettings, worldSettingsFilename);
                        mWorldSettingsFile.MarkReady();
                    }
                }

                WorldLoadState.NotifyStartedDiskThread();
            }

            // LOAD PLAYER DATA
            if (WorldLoadState.State == WorldLoadStateEnum.LoadPlayerData)
            {
                // Creates mLocalPlayer and asks it to load. The LoadingPlayerData block below
                // polls CheckReady every frame until it succeeds.
                StartLoadingPlayerData();
                WorldLoadState.NotifyLoadingPlayerData();
            }

            if (WorldLoadState.State == WorldLoadStateEnum.LoadingPlayerData)
            {
                if (mbHasPlayer)
                {
                    if (GameState.PlayerSpawned == false)
                    {
                        // The state advances to starting the remaining threads only on the frame
                        // where CheckReady returns true.
                        if (mLocalPlayer.CheckReady(meGameMode))
                        {
                            HandleLocalPlayerLoaded();
                            WorldLoadState.NotifyPlayerDataLoaded();
                        }
                    }
                }
            }

            if (WorldLoadState.State == WorldLoadStateEnum.StartRemainingGameThreads)
            {
                // StartGame creates and starts the worker threads. On the server it also creates
                // the player frustrum that the SpawnPlayer stage needs.
                StartGame();
                WorldLoadState.NotifyGameThreadsStarted();
            }

            if (WorldLoadState.State == WorldLoadStateEnum.SpawnPlayer)
            {
                bool hasPlayerSpawned = false;

                /**
                 * This logic increases the chance that we match the player's first spawn location
                 */
                if (mbSpawnExactly)
                {
                    // Try hitting exact location first
                    Segment playerBrandNewSegment = mPlayerFrustrum.GetSegment(mnEnterPosX, mnEnterPosY, mnEnterPosZ);
                    // The segment must exist and have finished its first generation. Until then
                    // the spawn is retried on later frames.
                    if (playerBrandNewSegment != null && playerBrandNewSegment.mbInitialGenerationComplete)
                    {
                        Debug.Log("Attempting to exactly spawn player");
                        SpawnLocalPlayer(playerBrandNewSegment);
                        hasPlayerSpawned = true;
                    }
                }
                else
                {
                    // Without an exact position, the frustrum supplies whichever segment it
                    // considers eligible for spawning.
                    Segment playerBrandNewSegment = mPlayerFrustrum.GetEligibleSpawnSegment();
                    if (playerBrandNewSegment != null && playerBrandNewSegment.mbInitialGenerationComplete)
                    {
                        Debug.Log("Attempting to roughly spawn player");
                        SpawnLocalPlayer(playerBrandNewSegment);
                        hasPlayerSpawned = true;
                    }
                }

                // The state moves on only after a successful spawn, so the achievement unlock and
                // the notification happen once.
                if (hasPlayerSpawned)
                {
                    Achievements.instance.UnlockAchievement(Achievements.eAchievements.eDayOne, false);
                    WorldLoadState.NotifyPlayerSpawned();
                }
            }

            // Client network stages: connect using DEBUG_WORLD_DIR as the server command, take the
            // world data on join, then adopt the player and frustrum from the client thread.
            if (WorldLoadState.State == WorldLoadStateEnum.ConnectToServerFromTScreen)
            {
                ConnectToServerFromTScreen();
            }

            if (WorldLoadState.State == WorldLoadStateEnum.JoinHost)
            {
                JoinHost();
            }

            if (WorldLoadState.State == WorldLoadStateEnum.ObtainNetworkPlayerData)
            {
                ObtainNetworkPlayerData();
                WorldLoadState.NotifyObtainedNetworkPlayerData();
            }

            // Network player...
            if (WorldLoadState.State == WorldLoadStateEnum.StartingClientGame)
            {
                WorldLoadState.NotifyStartingClientGame();
            }
        }


        // Per-frame work of a running world. mSegmentManagerThread exists only on the server,
        // hence the guard.
        if (WorldLoadState.State == WorldLoadStateEnum.Playing)
        {
            mWatch.Reset();
            mWatch.Start();

            if (mbIsServer)
            {
                mSegmentManagerThread.UnityUpdate();
            }

            CustomObjectManager.instance.UnityUpdate();

            // Allow delayed calls
            mSegmentUpdater.UnityUpdate();
            EntityManager.instance.UnityUpdate();

            if (CustomObjectPreviewManager.instance != null)
            {
                CustomObjectPreviewManager.instance.UnityUpdate();
            }

            // Cleared every Playing frame so it reflects only the current frame's key state.
            RightShiftPressed = false;
            if (Input.GetKey(KeyCode.RightShift))
            {
                RightShiftPressed = true;
                
                // On a host, right shift with F1, F2 or F3 sets the delay between segment sends.
                // F1 sets -2 (shown as unlimited), F2 sets 0.025 s (40 per second) and F3 sets 0.2
                // s (5 per second).
                if (mbIsServer && NetworkManager.mbHostingServer)
                {
                    if (Input.GetKeyDown(KeyCode.F1))
                    {
                        NetworkServerThread.SegmentSendDelay = -2f;
                        UIManager.instance.SetInfoText("Network Send speed set to UNLIMITED!\nThis is best for LANs", 5f, false);
                    }
                    if (Input.GetKeyDown(KeyCode.F2))
                    {
                        NetworkServerThread.SegmentSendDelay = 0.025f;
                        UIManager.instance.SetInfoText("Network Send speed set to 40/sec!\nUse this to provide a balance between responsiveness and draw distance.", 5f, false);
                    }
                    if (Input.GetKeyDown(KeyCode.F3))
                    {
                        NetworkServerThread.SegmentSendDelay = 0.2f;
                        UIManager.instance.SetInfoText("Network Send speed set to 5/sec!\nUse this to provide a responsiveness to clients at the cost of draw distance.", 5f, false);
                    }

                    // Builds a traffic readout for each of the first 128 channels that has sent
                    // bytes. Holding both shift keys zeroes a channel's byte and queue counters
                    // before its line is written, so those lines read 0 that frame; message counts
                    // are kept.
                    string lsDebug = string.Empty;
                    long lSum = 0;
                    lsDebug += NetworkManager.ConnectionStatusMessage + "\n" + NetworkManager.ConnectionInfoMessage;
                    if (NetPeer.BytesSent != null)
                    {
                        lSum = 0;
                        for (int i = 0; i < 128; i++)
                        {
                            if (NetPeer.BytesSent[i] > 0)
                            {
                                if (Input.GetKey(KeyCode.LeftShift) && Input.GetKey(KeyCode.RightShift))
                                {
                                    NetPeer.BytesSent[i] = 0;
                                    NetPeer.QueueLength[i] = 0;
                                }
                                lsDebug += "\nChannel " + i + " has sent : " + (NetPeer.BytesSent[i] / 1024) + " k with peak queue of " + NetPeer.QueueLength[i] + " over " + NetPeer.MessagesSent[i] + " messages";
                                lSum += NetPeer.BytesSent[i];
                            }
                        }
                        // Bytes are summed first and divided by 1024 once. Channels with 1536 and
                        // 512 bytes total 2 K, while their own lines truncate separately to 1 k
                        // and 0 k.
                        lsDebug += "\nTotal K Sent : " + lSum/1024;
                    } else
                    {
                        lsDebug += "\nWaiting to send first packet!";
                    }

                    UIManager.instance.SetInfoText(lsDebug, 1f, false);
                } else
                {
                    // Client readout of entity update counts and byte totals from NetworkClientIO.
                    // It is shown for one second and rebuilt on every frame that right shift is
                    // held.
                    string lsEntityDebug = "Client Entity Readout ";
                    lsEntityDebug += "\nEntity Updates :" + NetworkClientIO.mnEntityUpdates;
                    lsEntityDebug += ".Peak: :" + NetworkClientIO.mnPeakEntityUpdates;
                    lsEntityDebug += ".Average :" + NetworkClientIO.mrAverageEntityUpdates.ToString("F2");
                    lsEntityDebug += "\nBytes:" + NetworkClientIO.mnEntityBytes;
                    lsEntityDebug += ".Peak: :" + NetworkClientIO.mnPeakEntityBytes;
                    lsEntityDebug += ".Average :" + NetworkClientIO.mrAverageEntityBytes.ToString("F2");
                    string temp = lsEntityDebug;
                    lsEntityDebug = temp + "Total:" + NetworkClientIO.mnTotalEntityBytes / 1024 + "k";
                    lsEntityDebug += "\n" + NetworkClientIO.mPreviousEntityUpdateString;

                    UIManager.instance.SetInfoText(lsEntityDebug, 1f, false);
                }
            }

            // These network debug controls apply only when the game was not launched from the
            // front end.
            if (PersistentSettings.CameFromFrontEnd == false)
            {
                // Start network server if instructed
                if (Input.GetKeyDown(KeyCode.F8) && Input.GetKey(KeyCode.LeftControl) && mbIsServer && NetworkManager.instance.mServerThread == null)
                {
                    // Left Ctrl with F8 starts hosting, but only on a server that has no server
                    // thread yet.
                    NetworkManager.instance.StartServer(false, 16);
                }

                if (mbIsServer && NetworkManager.mbHostingServer)
                {
                    UIManager.instance.SetInfoText(NetworkManager.ConnectionStatusMessage + "\n" + NetworkManager.ConnectionInfoMessage, 20f, false);
                }

                if (!mbIsServer && !String.IsNullOrEmpty(NetworkManager.ConnectionStatusMessage))
                {
                    UIManager.instance.SetInfoText(NetworkManager.ConnectionStatusMessage + "\n" + NetworkManager.ConnectionInfoMessage, 20f, false);
                }
            }
        }

        //WE EXIT WORLD LOAD PATH
        mWatch.Stop();

        // Read after mWatch stops. On frames that were not Playing the watch was not restarted, so
        // this reads the value from the last Playing frame.
        double updateTime = mWatch.Elapsed.TotalMilliseconds;
        if (updateTime > HUDManager.mrMaxUpdateTime)
        {
            HUDManager.mrMaxUpdateTime = updateTime;
        }
        
        // Sparkle tracking starts only after the local player spawns, because SpawnLocalPlayer is
        // what creates sparklyInstance.
        if(mbHasPlayer && GameState.PlayerSpawned)
        {
            UpdateSparkly();
        }
        
        if(NetworkManager.instance != null)
        {
            NetworkManager.instance.UnityUpdate();
        }

        // Set on every frame after spawn; the loading background is hidden each time.
        if (GameState.PlayerSpawned)
        {
            GameState.PlayerSpawnedAndHadUpdates = true;
            UIManager.instance.HideLoadingBackground();
        }

        mUpdateWatch.Stop();
        // Slow frames are not reported during the first second that CamDetail counts.
        if(mUpdateWatch.ElapsedMilliseconds > mnAllowedMS && CamDetail.mrTotalTimeElapsed > 1f)
        {
            Debug.LogWarning(CamDetail.mrTotalTimeElapsed.ToString("F2") + " - error " +base.name + " in "+ gameObject.name + " just took " + mUpdateWatch.ElapsedMilliseconds + " to update!");
        }
        mnUpdates++;
        // On a headless server, the first 60 updates end here, before both the conversion
        // reporting and the auto-hosting below.
        if(PersistentSettings.mbHeadlessServer)
        {
            //let other junk have time to come online
            if(mnUpdates < 60)
            {
                return;
            }
            if (instance.mDiskThread != null) //disk thread not insantiated until we reset the filetools
            {
                // During world conversion, progress is printed every 25 updates and the rest of
                // Update is skipped, so hosting cannot start mid-conversion.
                if (WorldLoadState.State == WorldLoadStateEnum.WorldConversion)
                {
                    if (mnUpdates == 1)
                    {
                        ServerConsole.DoServerString("WorldScript waiting on Disk Conversion...");
                    }
                    if (mnUpdates % 25 == 0)
                    {
                        ServerConsole.DoServerString(DiskArchiver.conversionString);
                    }
                    return;//dont do any other checks
                }
            }
        }
        // A headless server starts hosting on the first frame with GameStarted set and no server
        // thread. On later frames the thread exists, so this is skipped.
        if(GameState.GameStarted && PersistentSettings.mbHeadlessServer && NetworkManager.instance.mServerThread == null)
        {
            System.Console.WriteLine("World [" + mWorldData.mName + "] has finished loading. Starting server hosting...");
            NetworkManager.instance.StartServer(true, 64);
        }
    }

    /// <summary>
    /// Builds the local Player from the persisted user id and name, creates its inventory before
    /// RequestLoad, and publishes it as mLocalPlayer. Update then polls CheckReady until the load
    /// finishes.
    /// </summary>
    void StartLoadingPlayerData()
    {
        Player newPlayer = new Player();
        newPlayer.mUserID = PersistentSettings.UserID;
        newPlayer.mUserName = PersistentSettings.UserName;
        newPlayer.mbIsLocalPlayer = true;
        newPlayer.Initialise();
        newPlayer.mInventory = new PlayerInventory(newPlayer); //necessary for reading worlds
        
        newPlayer.RequestLoad(meGameMode);
        
        mLocalPlayer = newPlayer;
        mLocalPlayer.mInventory = newPlayer.mInventory; //for menu items only
    }

    /// <summary>
    /// Client counterpart of StartLoadingPlayerData and StartGame combined. The player, its
    /// frustrum and its entry position all come from the network client thread. Setting
    /// mbSpawnExactly makes the SpawnPlayer stage wait for the segment at that exact position.
    /// </summary>
    void ObtainNetworkPlayerData()
    {
        Player newPlayer = NetworkManager.instance.mClientThread.mPlayer;

        mLocalPlayer = newPlayer;

        // Assign player frustrum 
        mPlayerFrustrum = newPlayer.mFrustrum;

        mnEnterPosX = newPlayer.mnWorldX;
        mnEnterPosY = newPlayer.mnWorldY;
        mnEnterPosZ = newPlayer.mnWorldZ;
        Debug.Log("Client spawn position at: " + (mnEnterPosX - mDefaultOffset) + ", " + (mnEnterPosY - mDefaultOffset) + ", " + (mnEnterPosZ - mDefaultOffset) + ", ");
        mbSpawnExactly = true;
        mPlayerFrustrum.mbLocalPlayerFrustrum = true;
    }

    /// <summary>
    /// Forwards the late update to the intro manager only while one exists. SpawnLocalPlayer
    /// creates it for survival worlds whose intro is not completed.
    /// </summary>
    void LateUpdate()
    {
        if(GameManager.instance.mIntroManager != null)
        {
            GameManager.instance.mIntroManager.UnityLateUpdate();
        }
    }

    /// <summary>
    /// Requires world data already received into PersistentSettings.SelectedWorld. Without it, an
    /// AssertException stops this stage before it notifies.
    /// </summary>
    void JoinHost()
    {
        Debug.Log("[Network] JoinHost" + Time.time);
        if (PersistentSettings.SelectedWorld == null)
        {
            throw new AssertException("World data from server not available");
        }
        mWorldData = PersistentSettings.SelectedWorld; // Get gamemode etc - can finally set game mode
        Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eWorldTraveller);
        WorldLoadState.NotifyJoiningHost();
    }

    /// <summary>
    /// Hands DEBUG_WORLD_DIR to NetworkManager as the server command, starts the client and
    /// advances the state.
    /// </summary>
    void ConnectToServerFromTScreen()
    {
        NetworkManager.instance.mServerCommand = DiskArchiver.DEBUG_WORLD_DIR;
        NetworkManager.instance.StartClient();
        WorldLoadState.NotifyConnectingToServer();
    }

    /// <summary>
    /// Runs in the StartRemainingGameThreads stage. On the server it creates the segment manager,
    /// chooses the spawn centre, requests the player frustrum and applies difficulty from the world
    /// data; a client only applies difficulty. Both then start the node worker, the mob thread and
    /// the raycast manager, and set GameState.GameStarted.
    /// </summary>
    void StartGame()
    {
        Debug.Log("******************** STARTING GAME ********************");

        // Only server does world loading
        if (mbIsServer)
        {
            // Create segment manager
            mSegmentManagerThread = new SegmentManagerThread();

            // Request an orphaned frustrum that is to be loaded by the disk thread
            // This frustrum will only be loaded if the player dies, and his default position frustrum is unloaded after he 
            // has respawned somewhere else
            mDiskThread.mOrphanFrustrum = SegmentManagerThread.instance.RequestMachineFrustrum();

            // Request a frustrum centered on the worldbase position
            if (mPlayerFrustrum != null)
            {
                Debug.LogError("Error, why are you loading the local player more than once? We already have a frustrum!");
            }

            // The world spawn is the default. Saved player settings override it and also become
            // the exact entry position.
            long spawnX = mWorldData.mSpawnX;
            long spawnY = mWorldData.mSpawnY;
            long spawnZ = mWorldData.mSpawnZ;

            Player localPlayer = mLocalPlayer;

            if (localPlayer.mSettings.mbDataLoaded)
            {
                Debug.Log(String.Format("Previous player position was at ({0},{1},{2})", localPlayer.mSettings.mnLoadedX - mDefaultOffset, localPlayer.mSettings.mnLoadedY - mDefaultOffset, localPlayer.mSettings.mnLoadedZ - mDefaultOffset));
                
                spawnX = localPlayer.mSettings.mnLoadedX;
                spawnY = localPlayer.mSettings.mnLoadedY;
                spawnZ = localPlayer.mSettings.mnLoadedZ;
                mnEnterPosX = spawnX;
                mnEnterPosY = spawnY;
                mnEnterPosZ = spawnZ;

                // If we loaded something then its most likely an exact position
                if (spawnX != 0)
                {
                    // A loaded X of 0 is read as no stored position, so only a non-zero X enables
                    // the exact spawn.
                    mbSpawnExactly = true;
                }
            }

            // Correct base to be multiple of 16 or the segment loading fails to locate the player start position
            spawnX = (spawnX >> 4) << 4;
            // Shifting right and then left by 4 clears the low 4 bits, rounding down to a multiple
            // of 16. For example, 1000 becomes 992, and -5 becomes -16 because the shift rounds
            // toward minus infinity.
            spawnY = (spawnY >> 4) << 4;
            spawnZ = (spawnZ >> 4) << 4;

            // The frustrum is 2L+1 segments wide with the spawn segment in the middle. With L = 12
            // and a snapped spawn X of 992, base X is 992 - 192 = 800, covering 800 to 800 + 25*16
            // - 1 = 1199.
            mPlayerFrustrum = mSegmentManagerThread.RequestWorldFrustrum(
                (mnLoadDistance * 2 + 1), // Width
                spawnX - (mnLoadDistance * 16), // Base x
                spawnY - (mnLoadDistance * 16), // Base y
                spawnZ - (mnLoadDistance * 16), // Base z
                true,
                true
            );


            // Assign player to frustrum
            mPlayerFrustrum.mPlayer = mLocalPlayer;

            // Pass frustrum
            mLocalPlayer.mFrustrum = mPlayerFrustrum;
            // The frustrum and the player now reference each other. mbLocalPlayerFrustrum marks it
            // as the local one, as ObtainNetworkPlayerData does on clients.
            mPlayerFrustrum.mbLocalPlayerFrustrum = true;

            DifficultySettings.SetSettingsFromWorldData(mWorldData);
        }
        else
        {
            if (PersistentSettings.SelectedWorld != null)
            {
                DifficultySettings.SetSettingsFromWorldData(PersistentSettings.SelectedWorld);
            }
        }

        AudioHUDManager.instance.StartGame();

        // Create node worker thread
        if (mNodeWorkerThread == null)
        {
            // Created only if absent, so a repeated start reuses the existing worker.
            mNodeWorkerThread = new NodeWorkerThread();
        }

        if (mbIsServer)
        {
            if (mTerrainGenThread == null)
            {
                mTerrainGenThread = new TerrainGenThread();
            }

            // Start operation of worker threads
            mSegmentManagerThread.Start();
            // The segment manager starts before terrain generation; both exist only on the server.
            mTerrainGenThread.Start();
        }

        // These start on client and server alike.
        mMobManager.StartThread();
        mRaycastManager = new RaycastManager();
        CustomObjectManager.instance.InitLibrary();
        CustomObjectManager.instance.InitServer();
        mNodeWorkerThread.Start();

        Achievements.instance.UnlockAchievement(Achievements.eAchievements.eCreatedAWorld, false);
        if (meGameMode == eGameMode.eSurvival)
        {
            Achievements.instance.UnlockAchievement(Achievements.eAchievements.eSurvive, false);
        }

        // GameStarted is what lets a headless server begin hosting at the end of Update.
        GameState.GameStarted = true;
    }

    /// <summary>
    /// Writer callback for the managed settings file. It serialises the current mWorldData and
    /// always reports success.
    /// </summary>
    bool WriteWorldSettings(System.IO.BinaryWriter writer)
    {
        DiskWorld.WriteWorldSettings(mWorldData, writer);
        return true;
    }

    /// <summary>
    /// Reader callback that fills mWorldData in place from the stream. A failed read returns
    /// FailedTryBackup, asking the file handler to try the backup copy.
    /// </summary>
    FCFileLoadAttemptResult ReadWorldSettings(System.IO.BinaryReader reader, bool isBackup)
    {
        if (!DiskWorld.ReadWorldSettings(mWorldData, reader))
        {
            return FCFileLoadAttemptResult.FailedTryBackup;
        }

        return FCFileLoadAttemptResult.Successful;
    }

    /// <summary>
    /// Acts only on a host that has no player frustrum yet, handing the local player to the server
    /// thread. It is called from the LoadingPlayerData stage, which runs before StartGame creates
    /// the server frustrum.
    /// </summary>
    public void HandleLocalPlayerLoaded()
    {
        if (mPlayerFrustrum == null)
        {
            if (mbIsServer && NetworkManager.instance.mServerThread != null)
            {
                NetworkManager.instance.mServerThread.mLocalPlayer = mLocalPlayer;
            }
        }
    }

    /// <summary>
    /// Shows the marker only while the terrain thread is generating inside the local player's
    /// frustrum. An idle thread or any other frustrum hides it.
    /// </summary>
    public void UpdateSparkly()
    {
        if (mTerrainGenThread != null && mTerrainGenThread.mbGenerating)
        {
            // Show sparkly on our frustrum, not others
            if (mTerrainGenThread.internalFrustrum == mPlayerFrustrum)
            {
                if (mTerrainGenThread == null)
                {
                    UnityEngine.Debug.Log("mTerrainGenThread is null?");
                }

                // A null current segment hides the marker and resets the stuck timer.
                Segment currentSparkle = mTerrainGenThread.internalSegment;

                if (currentSparkle != null)
                {
                    // Accumulates while the same segment stays current; a different segment base
                    // resets it below.
                    mrSparkleTimer += Time.deltaTime;

                    if (mrSparkleTimer > 5f)
                    {
                        Debug.LogWarning("Warning, sparkly stuck active for " + mrSparkleTimer);
                    }

                    long posx = currentSparkle.baseX;
                    long posy = currentSparkle.baseY;
                    long posz = currentSparkle.baseZ;

                    sparklyInstance.SetActive(true);
                    // The segment base is converted to frustrum-relative Unity space, so the
                    // marker sits at the segment's minimum corner.
                    sparklyInstance.transform.position = mPlayerFrustrum.GetCoordsToUnity(posx, posy, posz);

                    if (posx != mnSparkleX || posy != mnSparkleY || posz != mnSparkleZ)
                    {
                        mnSparkleX = posx;
                        mnSparkleY = posy;
                        mnSparkleZ = posz;
                        mrSparkleTimer = 0f;
                    }
                }
                else
                {
                    mrSparkleTimer = 0f;
                    sparklyInstance.SetActive(false);
                }
            }
        }
        else
        {
            sparklyInstance.SetActive(false);
        }
    }

    /// <summary>
    /// x, y and z are raw world coordinates that include mDefaultOffset. Calls made before the
    /// player spawns are ignored.
    /// </summary>
    public void TeleportPlayer(long x, long y, long z, Vector3 look)
    {
        if (!mbHasPlayer || !GameState.PlayerSpawned) { return; }
        localPlayerInstance.Teleport(x, y, z, look);
    }

    /// <summary>
    /// Outlines a workshop cube of side mnDim from its minimum corner. lPos1 to lPos8 are its eight
    /// corners, the twelve DoTwoCornerParticles calls trace each edge once, and one extra particle
    /// is emitted at each corner.
    /// </summary>
    public void UpdateWorkshopParticles(Workshop workshop)
    {
        Vector3 lPos = mPlayerFrustrum.GetCoordsToUnity(workshop.mnX, workshop.mnY, workshop.mnZ);
        float lDim = (float)workshop.mnDim;
        // Corner layout with d = mnDim: 1 is (0,0,0), 2 is (0,d,0), 3 is (d,0,d), 4 is (d,d,d), 5
        // is (0,0,d), 6 is (d,d,0), 7 is (0,d,d) and 8 is (d,0,0).
        Vector3 lPos1 = new Vector3(lPos.x, lPos.y, lPos.z);
        Vector3 lPos2 = new Vector3(lPos.x, lPos.y + lDim, lPos.z);
        Vector3 lPos3 = new Vector3(lPos.x + lDim, lPos.y, lPos.z + lDim);
        Vector3 lPos4 = new Vector3(lPos.x + lDim, lPos.y + lDim, lPos.z + lDim);
        Vector3 lPos5 = new Vector3(lPos.x, lPos.y, lPos.z + lDim);
        Vector3 lPos6 = new Vector3(lPos.x + lDim, lPos.y + lDim, lPos.z);
        Vector3 lPos7 = new Vector3(lPos.x, lPos.y + lDim, lPos.z + lDim);
        Vector3 lPos8 = new Vector3(lPos.x + lDim, lPos.y, lPos.z);

        DoTwoCornerParticles(lPos1, lPos5);
        DoTwoCornerParticles(lPos1, lPos8);
        DoTwoCornerParticles(lPos1, lPos2);
        DoTwoCornerParticles(lPos3, lPos4);
        DoTwoCornerParticles(lPos5, lPos7);
        DoTwoCornerParticles(lPos6, lPos8);
        DoTwoCornerParticles(lPos3, lPos5);
        DoTwoCornerParticles(lPos3, lPos8);
        DoTwoCornerParticles(lPos2, lPos6);
        DoTwoCornerParticles(lPos2, lPos7);
        DoTwoCornerParticles(lPos4, lPos6);
        DoTwoCornerParticles(lPos4, lPos7);

        workshopParticles.transform.position = lPos1;
        workshopParticles.Emit(1);
        workshopParticles.transform.position = lPos2;
        workshopParticles.Emit(1);
        workshopParticles.transform.position = lPos3;
        workshopParticles.Emit(1);
        workshopParticles.transform.position = lPos4;
        workshopParticles.Emit(1);
        workshopParticles.transform.position = lPos5;
        workshopParticles.Emit(1);
        workshopParticles.transform.position = lPos6;
        workshopParticles.Emit(1);
        workshopParticles.transform.position = lPos7;
        workshopParticles.Emit(1);
        workshopParticles.transform.position = lPos8;
        workshopParticles.Emit(1);
    }

    public void ClearWorkshopParticles()
    {}

    /// <summary>
    /// Moves the shared emitter along the segment from lPos1 and emits 4 particles per unit length.
    /// The last particle lands one step short of lPos2, where the corner particle in
    /// UpdateWorkshopParticles fills in. A length of 3 gives 12 particles 0.25 apart; a length
    /// under 0.25 gives a count of 0, so nothing is emitted.
    /// </summary>
    void DoTwoCornerParticles(Vector3 lPos1, Vector3 lPos2)
    {
        Vector3 lDirection = lPos2 - lPos1;
        float lLength = lDirection.magnitude;
        int lCount = (int)(4 * lLength);
        lDirection.Normalize();
        Vector3 lCurrent = lPos1;
        for (int i = 0; i < lCount; i++)
        {
            workshopParticles.transform.position = lCurrent;
            workshopParticles.Emit(1);
            // The step is length divided by count. Because count is 4*length truncated, the step
            // grows past 0.25 when the length is not a multiple of 0.25: length 1.1 gives count 4
            // and step 0.275.
            lCurrent += lDirection * (lLength / (float)lCount);
        }
    }

    /// <summary>
    /// Clears the GameState flags first, so per-frame code that tests them stops. It then cleans up
    /// the local player, raycasts, network, terrain, mobs, node worker, disk and segment manager in
    /// that order, skipping subsystems that were never created.
    /// </summary>
    public void ShutDown()
    {
        Debug.LogWarning("****WorldScript Shutdown***");
        GameState.GameStarted = false;
        GameState.PlayerSpawned = false; //this has changed to multiframe as playerscript cleanup takes a frame
        GameState.PlayerSpawnedAndHadUpdates = false;

        //Cleanup for local player - removed from ondestroy to has a better opportunity to disconnect
        if(localPlayerInstance != null)
        {
            Debug.LogWarning("****LocalPlayer Cleanup***");
            // mLocalPlayer is cleaned up and nulled only when a spawned player object exists;
            // otherwise it is left as it is.
            mLocalPlayer.CleanUp();
            mLocalPlayer = null;
            localPlayerInstance.CleanUp();
        }

        if(mRaycastManager != null)
        {
            mRaycastManager.CleanUp();
        }

        NetworkManager.instance.CleanUp();
        if (mTerrainGenThread != null)
        {
            mTerrainGenThread.CleanUp();
        }
        if (mMobManager != null)
        {
            mMobManager.CleanUp();
        }
        if (mNodeWorkerThread != null)
        {
            mNodeWorkerThread.CleanUp();
        }
        if (mDiskThread != null)
        {
            mDiskThread.CleanUp();
        }
        if (mSegmentManagerThread != null)
        {
            mSegmentManagerThread.CleanUp();
        }
        SegmentMeshCreator.ShutDown();
        if (GameManager.instance != null)
        {
            GameManager.instance.CleanUp();
        }
    }

    /// <summary>
    /// ShutDown runs only while a world is loading or being played, so quitting from any other
    /// state skips thread cleanup.
    /// </summary>
    void OnApplicationQuit()
    {
        Debug.Log("WorldScript : OAQ. " + System.Environment.StackTrace);
        if (GameState.State == GameStateEnum.LoadingWorld || GameState.State == GameStateEnum.Playing)
        {
            ShutDown();
        }
        
        Debug.Log("WorldScript : Game shut down ok!");

        Debug.Log("WorldScript : Steamworks shut down ok!");
    }

    void OnApplicationPause(bool pause)
    {
    }

    /// <summary>
    /// Chooses a spawn voxel in seg, trying in order: the empty-segment case, the exact entry
    /// position if passable (or unconditionally on a client), and on the server a scan for the
    /// highest solid voxel. It then creates the player, sparkle marker and pet. On the server it
    /// also records a first world spawn, enables disk compression and requests the segment at
    /// mWorldData's mCPHCoord position.
    /// </summary>
    private void SpawnLocalPlayer(Segment seg)
    {
        Debug.Log("WorldScript::SpawnLocalPlayer");
        if (seg == null)
        {
            Debug.LogError("Spawning segment is null!");
        }
        if (mPlayerFrustrum == null)
        {
            Debug.LogError("Player Frustrum is null!");
        }

        long nOrgX = 0;
        long nOrgY = 0;
        long nOrgZ = 0;
        bool lbPositionSet = false;

        //if its a new world spawn at the top center of the empty segment
        if (seg.mbIsEmpty)
        {
            Debug.Log("Spawning in empty segment");
            // An empty segment takes the exact entry position if one is wanted, otherwise base +
            // (7, 0, 7). No passability check is made in this case.
            if(mbSpawnExactly)
            {
                nOrgX = mnEnterPosX;
                nOrgY = mnEnterPosY;
                nOrgZ = mnEnterPosZ;
            }
            else
            {
                nOrgX = seg.baseX + 7;
                nOrgY = seg.baseY;
                nOrgZ = seg.baseZ + 7;
            }
            lbPositionSet = true;
        }

        if (mbSpawnExactly && lbPositionSet == false)
        {
            Debug.Log("Attempting ExactSpawn of Local Player");
            
            // % 16 gives the offset inside the segment for non-negative coordinates; for example,
            // 37 gives 5.
            int lX = (int)(mnEnterPosX % 16);
            int lY = (int)(mnEnterPosY % 16);
            int lZ = (int)(mnEnterPosZ % 16);

            Debug.Log("Getting Cube (No checking)");
            ushort lType = seg.GetCubeNoChecking(lX, lY, lZ);

            Debug.Log("Verifying Passable flag!");
            // If the voxel at the exact position is not passable, the server leaves the position
            // unset and falls through to the scan, while a client spawns there anyway.
            if (CubeHelper.IsTypeConsideredPassable(lType))
            {
                nOrgX = mnEnterPosX;
                nOrgY = mnEnterPosY;
                nOrgZ = mnEnterPosZ;
                lbPositionSet = true;
                Debug.Log("Spawning at exact position, skipping search for spawn point");
            }
            else
            {
                Debug.Log("Failed Exact Spawn");
                if (mbIsServer == false) //on multiplayer, it's better to try and spawn them. 
                {
                    nOrgX = mnEnterPosX;
                    nOrgY = mnEnterPosY;
                    nOrgZ = mnEnterPosZ;
                    lbPositionSet = true;
                }
            }
            Debug.Log("Exact Spawn code complete!");
        }

        if (mbIsServer && lbPositionSet == false)
        {
            Debug.Log("Not skipping spawn search...");
            //have to find somewhere to spawn the local player, scan down
            bool lbSpawnFound = false;
            // Scans columns in x then z order, each from y = 15 down. The first non-passable voxel
            // found places the player one voxel above it. The break only ends the y loop; the
            // lbSpawnFound conditions stop the outer loops. If column (0, 0) first turns solid at
            // y = 9, the spawn is base + (0, 10, 0).
            for (int x = 0; x < 16 && !lbSpawnFound; x++)
            {
                for (int z = 0; z < 16 && !lbSpawnFound; z++)
                {
                    for (int y = 15; y >= 0; y--)
                    {
                        ushort type = seg.GetCubeNoChecking(x, y, z);
                        if (!CubeHelper.IsTypeConsideredPassable(type))
                        {
                            Debug.Log(String.Format("Spawning local player @{0}, {1}, {2}", x, y, z));
                            nOrgX = seg.baseX + x;
                            nOrgY = seg.baseY + y + 1;
                            nOrgZ = seg.baseZ + z;
                            lbSpawnFound = true;
                            break;
                        }
                    }
                }
            }

            // If the whole segment has no solid voxel, base + (7, 14, 7) is used.
            if (!lbSpawnFound)
            {
                Debug.LogError("No valid spawn pos in chosen segment!");
                //pick the default position then
                nOrgX = seg.baseX + 7;
                nOrgY = seg.baseY + 14;
                nOrgZ = seg.baseZ + 7;
            }

            //assign spawn
            if (mWorldData.mSpawnX == mDefaultOffset && mWorldData.mSpawnY == mDefaultOffset && mWorldData.mSpawnZ == mDefaultOffset)
            {
                // The world spawn is recorded only while all three axes still equal
                // mDefaultOffset. After SetSpawn or a first spawn, this is skipped.
                // SaveWorldSettings marks the settings file for writing.
                mWorldData.mSpawnX = nOrgX;
                mWorldData.mSpawnY = nOrgY;
                mWorldData.mSpawnZ = nOrgZ;

                SaveWorldSettings();
            }
        }

        Debug.Log("Converting Pos to Unity...");
        // Converts world coordinates to frustrum-relative Unity space. Adding 0.5 on X and Z
        // centres the player horizontally in the voxel, while Y stays at the voxel floor.
        Vector3 lPos = mPlayerFrustrum.GetCoordsToUnity(nOrgX, nOrgY, nOrgZ);
        //start in the middle of the voxel
        lPos.x += 0.5f;
        lPos.z += 0.5f;


        if (debugCamera == null)
        {
            Debug.LogError("debugCamera is null!");
        }

        Debug.Log("Instantiating Player");
        // The debug camera is deactivated before the player object is created. The player's own
        // camera is tagged MainCamera and enabled further down.
        debugCamera.gameObject.SetActive(false);
        GameObject lPlayer = (GameObject)Instantiate(localPlayerPrefab, lPos, Quaternion.identity);
        lPlayer.SetActive(true);
        localPlayerInstance = lPlayer.GetComponent<LocalPlayerScript>();
        if (localPlayerInstance == null)
        {
            Debug.LogError("localPlayerInstance is null!");
        }
        localPlayerInstance.SetPlayer(mPlayerFrustrum.mPlayer);
        // The host writes the chosen voxel into the player's world position. A client already has
        // its position from the server, so it instead marks itself as playing and creates the
        // other players' objects.
        if (mbIsServer)
        {
            // Set world position of player
            mLocalPlayer.mnWorldX = nOrgX;
            mLocalPlayer.mnWorldY = nOrgY;
            mLocalPlayer.mnWorldZ = nOrgZ;
        }
        else
        {
            // Display "playing" message
            NetworkManager.instance.mClientThread.SetPlaying();
            NetworkManager.instance.SpawnOtherPlayerObjects();
        }
        Debug.Log("Spawning Player instance....");
        localPlayerInstance.Spawn(mPlayerFrustrum, lPos);
        debugCamera.enabled = false;
        localPlayerInstance.PlayerCamera.tag = "MainCamera";
        localPlayerInstance.PlayerCamera.enabled = true;

        Debug.Log("Sparklies!");
        sparklyInstance = (GameObject)Instantiate(sparklyPrefab, Vector3.zero, Quaternion.identity);
        sparklyInstance.SetActive(false);

        // The pet appears 32 units above the player in frustrum space.
        Vector3 lARTHERSpawnPos = lPos + new Vector3(0, 32, 0);
        Debug.Log("Spawn Configuring ARTHER!");
        // Spawn the flying camera for the player
        if (meGameMode == eGameMode.eCreative) //lumped pet in with mode, since it's so closely tied
        {
            mPlayerPet = (GameObject)Instantiate(mPlayerPetPrefab, lARTHERSpawnPos, Quaternion.identity);
            mPlayerPet.SetActive(true);
            mPlayerPet.GetComponent<ARTHERPet>().mFrustrum = mPlayerFrustrum;
            mPlayerPet.GetComponent<ARTHERPet>().Spawn(lARTHERSpawnPos, lPlayer);
        }
        else
        {
            mPlayerPet = (GameObject)Instantiate(mPlayerPetPrefabSurvival, lARTHERSpawnPos, Quaternion.identity);
            mPlayerPet.SetActive(true);
            mPlayerPet.GetComponent<ARTHERPetSurvival>().mFrustrum = mPlayerFrustrum;
            mPlayerPet.GetComponent<ARTHERPetSurvival>().Spawn(lARTHERSpawnPos, lPlayer);
        }

        if (mbIsServer)
        {
            Debug.Log("Configuring Disk Thread");
            if (mDiskThread == null)
            {
                Debug.LogError("mDiskThread is null!");
            }
            // Disk compression is enabled only after the local player exists.
            mDiskThread.mbCompressionAllowed = true;

            
            // A zero X is read as the world having no stored CPH location.
            if(mWorldData.mCPHCoordX != 0)
            {
                // Load CPH area immediately
                SegmentManagerThread.instance.RequestSegmentWithoutFrustrum(mWorldData.mCPHCoordX, mWorldData.mCPHCoordY, mWorldData.mCPHCoordZ);
            }
            else
            {
                Debug.LogWarning("We do NOT have a CPH location! Is the world.dat really old, or corrupted?");
            }
        }

        // Checking if the intro sequence ran.
        if (mWorldData.mbIntroCompleted == false && meGameMode == eGameMode.eSurvival)
        {
            // Only survival worlds whose intro is not completed get an IntroManager, driven from
            // LateUpdate, and play the IntroSequence animation. In every other case the
            // IntroSequence object is destroyed.
            Debug.LogWarning("***** Beginning Intro Sequence *****");
            // Start it.
            GameManager.instance.mIntroManager = new IntroManager();

            // Play the animation
            GameObject.Find("IntroSequence").GetComponent<Animation>().Play("Intro Sequence Animation");
        }
        else
        {
            Destroy(GameObject.Find("IntroSequence"));
        }

        Debug.Log("** SpawnLocalPlayer Complete! **");
    }

    /// <summary>
    /// A client searches only the player frustrum. The server searches active world frustrums
    /// first, then active machine frustrums, and returns the first non-null segment. Null means no
    /// loaded frustrum covers the coordinate, or the segment manager is not running yet.
    /// </summary>
    public Segment GetSegment(long x, long y, long z)
    {
        // If not running server, the client calls this to get segments from our frustrum
        if (!mbIsServer)
        {
            return GetClientSegment(x, y, z);
        }

        // Attempt to find segment in any of the frustrums

        if (SegmentManagerThread.instance == null)
        {
            return null;
        }
        if (SegmentManagerThread.instance.mWorldFrustrums == null)
        {
            return null;
        }
        for (int i = 0; i < SegmentManagerThread.instance.mWorldFrustrums.Count; i++)
        {
            WorldFrustrum frustrum = SegmentManagerThread.instance.mWorldFrustrums[i];

            if (frustrum == null || !frustrum.mbActive)
                continue;

            Segment segment = frustrum.GetSegment(x, y, z);
            if (segment != null)
            {
                return segment;
            }
        }

        for (int i = 0; i < SegmentManagerThread.instance.mMachineFrustrums.Count; i++)
        {
            if (SegmentManagerThread.instance.mMachineFrustrums == null)
            {
                return null;
            }
            MachineFrustrum frustrum = SegmentManagerThread.instance.mMachineFrustrums[i];

            if (frustrum == null)
                continue;

            if (!frustrum.mbActive)
                continue;

            Segment segment = frustrum.GetSegment(x, y, z);
            if (segment != null)
            {
                return segment;
            }
        }

        // Not found in either frustrum, return null
        return null;
    }

    /// <summary>
    /// Retrieves the segment containing this co-ordinate from host data only. Super cheap method of checking if it's on the host.
    /// </summary>
    public Segment GetLocalSegment(long x, long y, long z)
    {
        // If not running server, the client calls this to get segments from our frustrum
        if (!mbIsServer)
        {
            return GetClientSegment(x, y, z);
        }

        // Attempt to find segment in any of the frustrums

        if (SegmentManagerThread.instance == null)
        {
            return null;
        }
        if (SegmentManagerThread.instance.mWorldFrustrums == null)
        {
            return null;
        }
        // Only world frustrums are searched here; the machine frustrums that GetSegment also
        // checks are left out.
        for (int i = 0; i < SegmentManagerThread.instance.mWorldFrustrums.Count; i++)
        {
            WorldFrustrum frustrum = SegmentManagerThread.instance.mWorldFrustrums[i];

            if (frustrum == null || !frustrum.mbActive)
                continue;

            Segment segment = frustrum.GetSegment(x, y, z);
            if (segment != null)
            {
                return segment;
            }
        }

        // Not found in either frustrum, return null
        return null;
    }

    /// <summary>
    /// Returns null until StartGame or ObtainNetworkPlayerData has set the player frustrum.
    /// </summary>
    public Segment GetClientSegment(long x, long y, long z)
    {
        if (mPlayerFrustrum == null)
        {
            return null;
        }
        return mPlayerFrustrum.GetSegment(x, y, z);
    }

    /// <summary>
    /// lPos is relative to the frustrum origin. The (long) casts truncate toward zero, so 2.7
    /// becomes 2 but -0.5 becomes 0, not -1. A negative world result on any axis returns false
    /// without a lookup.
    /// </summary>
    public bool IsVoxelPassable(WorldFrustrum frustrum, Vector3 lPos)
    {
        if (frustrum == null)
            throw new AssertException("Can't do this without a frustrum.");

        // Turn relative pos into world pos
        long lX = (long)lPos.x + frustrum.mOriginX;
        long lY = (long)lPos.y + frustrum.mOriginY;
        long lZ = (long)lPos.z + frustrum.mOriginZ;

        // Return false if negative
        if (lX < 0)
            return false;

        if (lY < 0)
            return false;

        if (lZ < 0)
            return false;

        ushort type = GetCube(lX, lY, lZ);

        return CubeHelper.IsTypeConsideredPassable(type);
    }

    /// <summary>
    /// Returns 0 when the segment is missing, still generating or destroyed, and 1 for an empty
    /// segment, so 0 does not tell an unloaded voxel apart from a cube of type 0. Otherwise the
    /// voxel is read by its offset inside the segment; world X 37 gives offset 5.
    /// </summary>
    public ushort GetCube(long lnWorldX, long lnWorldY, long lnWorldZ)
    {
        Segment segment = GetSegment(lnWorldX, lnWorldY, lnWorldZ);

        if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
        {
            return 0;
        }

        if (segment.mbIsEmpty)
        {
            // No crowers, so must be stone
            return 1;
        }

        int lX = (int)(lnWorldX % 16);
        int lY = (int)(lnWorldY % 16);
        int lZ = (int)(lnWorldZ % 16);

        return segment.GetCubeNoChecking(lX, lY, lZ);
    }

    /// <summary>
    /// Unlike GetCube, an empty segment gives 0 here.
    /// </summary>
    public ushort GetCubeValue(long lnWorldX, long lnWorldY, long lnWorldZ)
    {
        // Reads the value field of the cube data, not the cube type. Every failure case, including
        // an empty segment, returns 0.
        Segment segment = GetSegment(lnWorldX, lnWorldY, lnWorldZ);

        if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
        {
            return 0;
        }

        if (segment.mbIsEmpty)
        {
            return 0;
        }

        int lX = (int)(lnWorldX % 16);
        int lY = (int)(lnWorldY % 16);
        int lZ = (int)(lnWorldZ % 16);

        return segment.GetCubeDataNoChecking(lX, lY, lZ).mValue;
    }

    /// <summary>
    /// Follows the same rules as GetCube but looks up through GetLocalSegment. On the server,
    /// segments held only by machine frustrums therefore read as 0.
    /// </summary>
    public ushort GetLocalCube(long lnWorldX, long lnWorldY, long lnWorldZ)
    {
        Segment segment = GetLocalSegment(lnWorldX, lnWorldY, lnWorldZ);

        if (segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
        {
            return 0;
        }

        if (segment.mbIsEmpty)
        {
            // No crowers, so must be stone
            return 1;
        }

        int lX = (int)(lnWorldX % 16);
        int lY = (int)(lnWorldY % 16);
        int lZ = (int)(lnWorldZ % 16);

        return segment.GetCubeNoChecking(lX, lY, lZ);
    }

    /// <summary>
    /// Writes only the value of an existing cube, directly and without queuing a build order.
    /// Missing, still-generating or empty segments are left unchanged.
    /// </summary>
    public void SetCubeValue(long lnWorldX, long lnWorldY, long lnWorldZ, ushort lValue)
    {
        Segment segment = GetSegment(lnWorldX, lnWorldY, lnWorldZ);

        if (segment == null || !segment.mbInitialGenerationComplete)
        {
            return;
        }

        if (segment.mbIsEmpty)
        {
            return;
        }

        int lX = (int)(lnWorldX % 16);
        int lY = (int)(lnWorldY % 16);
        int lZ = (int)(lnWorldZ % 16);

        segment.SetCubeValueNoChecking(lX, lY, lZ, lValue);
    }

    /// <summary>
    /// Server only. Queues a build order that carries flags, with the command chosen from the old
    /// and new cube types by GetBuildCommand. An empty segment is populated first so its cube array
    /// can be read.
    /// </summary>
    public bool BuildOrientationFromEntity(Segment segment, long x, long y, long z, ushort leType, ushort leValue, byte leFlags)
    {
        
        if (!mbIsServer)
        {
            return false;
        }

        if (segment.mbIsEmpty)
        {
            segment.PopulateEmptySegment();
        }

        byte lX, lY, lZ;
        // & 15 keeps the low 4 bits, so for non-negative values world and local coordinates give
        // the same offset inside the segment: 37 and 5 both give 5.
        lX = (byte)(x & 15);
        lY = (byte)(y & 15);
        lZ = (byte)(z & 15);
        ushort old = 0;
        try
        {
            // The cube index is y*256 + z*16 + x, so offsets (3, 2, 1) give 512 + 16 + 3 = 531. A
            // null array, seen while the segment is unloading, drops the order with false.
            old = segment.maCubes[(lY << 8) + (lZ << 4) + lX];
        }
        catch (NullReferenceException )
        {
            Debug.Log("Build order dropped due to segment unloading");
            return false;
        }

        BuildOrder boNew2;
        boNew2 = new BuildOrder();
        boNew2.x = lX;
        boNew2.y = lY;
        boNew2.z = lZ;
        boNew2.type = leType;
        boNew2.val = leValue;
        boNew2.flag = leFlags;
        boNew2.command = GetBuildCommand(old, leType);
        // When the order is queued, the node worker is woken and the order is passed to
        // NetworkManager.QueueBuildOrder. When the queue rejects it, the method returns false.
        if (segment.QueueBuildOrder(ref boNew2))
        {
            mNodeWorkerThread.KickNodeWorkerThread();

            NetworkManager.instance.QueueBuildOrder(segment, ref boNew2);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Works like BuildOrientationFromEntity but always uses command 6, the code that
    /// GetBuildCommand maps UpdateFlags to. It never reads the current cube, so it has no unloading
    /// check.
    /// </summary>
    public bool BuildRotateFromEntity(Segment segment, long x, long y, long z, ushort leType, ushort leValue, byte leFlags)
    {
        if (!mbIsServer)
        {
            return false;
        }

        if (segment.mbIsEmpty)
        {
            segment.PopulateEmptySegment();
        }

        byte lX, lY, lZ;
        lX = (byte)(x & 15);
        lY = (byte)(y & 15);
        lZ = (byte)(z & 15);

        BuildOrder boNew2;
        boNew2 = new BuildOrder();
        boNew2.x = lX;
        boNew2.y = lY;
        boNew2.z = lZ;
        boNew2.type = leType;
        boNew2.val = leValue;
        boNew2.flag = leFlags;
        boNew2.command = 6;
        if (segment.QueueBuildOrder(ref boNew2))
        {
            instance.mNodeWorkerThread.KickNodeWorkerThread();

            NetworkManager.instance.QueueBuildOrder(segment, ref boNew2);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Server-only builder used by the explosion and shell helpers. It sets no flags, takes the
    /// command from the old versus new cube type, and logs a warning when the queue is full. The
    /// helpers stop on a false result.
    /// </summary>
    public bool BuildFromEntity(Segment segment, long x, long y, long z, ushort leType, ushort leValue)
    {
        if (!mbIsServer)
        {
            return false;
        }

        if (segment.mbIsEmpty)
        {
            segment.PopulateEmptySegment();
        }

        byte lX, lY, lZ;
        lX = (byte)(x & 15);
        lY = (byte)(y & 15);
        lZ = (byte)(z & 15);
        ushort old = 0;
        try
        {
            old = segment.maCubes[(lY << 8) + (lZ << 4) + lX];
        }
        catch (NullReferenceException)
        {
            Debug.Log("Build order dropped due to segment unloading");
            return false;
        }
        BuildOrder boNew2;
        boNew2 = new BuildOrder();
        boNew2.x = lX;
        boNew2.y = lY;
        boNew2.z = lZ;
        boNew2.type = leType;
        boNew2.val = leValue;
        boNew2.command = GetBuildCommand(old, leType);
        if (segment.QueueBuildOrder(ref boNew2))
        {
            mNodeWorkerThread.KickNodeWorkerThread();

            NetworkManager.instance.QueueBuildOrder(segment, ref boNew2);
            return true;
        }
        else
        {
            Debug.LogWarning("Failed to queue build order, queue full or missing");
        }
        return false;
    }

    /// <summary>
    /// Turns a network build order into a local BuildOrder on targetSegment; Cube, Sphere and
    /// Cylinder commands return before anything is queued. Unlike the entity builders, it neither
    /// wakes the node worker nor forwards the order to NetworkManager. On the server, a queued
    /// order is reported to structure detection with the originating player's frustrum.
    /// </summary>
    public void BuildNetwork(Segment targetSegment, NetworkBuildOrder networkOrder)
    {
        //Ignore scary classes - we're asking the local system to spawn them, so of course we can!
        if (networkOrder.mCommandType == NetworkBuildCommand.Cube || 
            networkOrder.mCommandType == NetworkBuildCommand.Sphere || 
            networkOrder.mCommandType == NetworkBuildCommand.Cylinder)
        {
            return;
        }

        byte vX = (byte)(networkOrder.mnX & 15);
        byte vY = (byte)(networkOrder.mnY & 15);
        byte vZ = (byte)(networkOrder.mnZ & 15);

        BuildOrder bo;
        bo = new BuildOrder();
        bo.x = vX;
        bo.y = vY;
        bo.z = vZ;
        bo.type = networkOrder.mCubeType;
        bo.val = networkOrder.mCubeValue;
        bo.flag = networkOrder.mFlags;
        // An unknown command throws from GetBuildCommand before anything is queued.
        bo.command = GetBuildCommand(networkOrder.mCommandType);
        bo.entityId = networkOrder.mnEntityId;
        bo.entityType = networkOrder.mnEntityType;
        
        if (targetSegment.QueueBuildOrder(ref bo))
        {
            if (mbIsServer)
            {
                // Notify structure detection system
                StructureDetectionScript.instance.VoxelBuilt(networkOrder.mOriginatingPlayer.mFrustrum, networkOrder.mnX, networkOrder.mnY, networkOrder.mnZ, networkOrder.mCubeType, networkOrder.mCubeValue);   
            }
        }
        else
        {
            Debug.LogWarning("Could not queue Network Build Order!");
        }
    }

    /// <summary>
    /// Clears a squashed sphere around the world point by queuing type 1, value 0 into every
    /// non-air voxel of the loaded, non-empty segments inside it. Each touched segment gets
    /// BeginProcessing once and EndProcessing in finally, and the node worker is woken there too.
    /// Returns false as soon as a build queue is full, leaving earlier orders queued.
    /// </summary>
    public bool Explode(long WorldX, long WorldY, long WorldZ, int size)
    {
        int count1 = 0;
        int count2 = 0;
        // radius holds (size+1) squared, and a cell is inside only when its squared distance is
        // strictly less. Doubling negative y shrinks the lower half: with size 3 (radius 16), (0,
        // 2, 0) gives 4 and is inside, while (0, -2, 0) becomes -4, gives 16 and is outside.
        int radius = size + 1;
        radius = radius * radius;

        HashSet<Segment> lAffectedSegments = new HashSet<Segment>();

        try
        {
            for (int y = -size; y < size + 1; y++)
            {
                for (int x = -size; x < size + 1; x++)
                {
                    for (int z = -size; z < size + 1; z++)
                    {
                        Vector3 lPoint = new Vector3(x, y, z);
                        if (lPoint.y < 0)
                        {
                            lPoint.y = lPoint.y * 2;
                        }
                        int dist = (int)lPoint.sqrMagnitude; //no need for super accuracy

                        if (dist < radius)
                        {
                            long lnWorldX = WorldX + x;
                            long lnWorldY = WorldY + y;
                            long lnWorldZ = WorldZ + z;

                            // Each cell is looked up through GetSegment, so on the server any
                            // active world or machine frustrum can supply it.
                            Segment lSegment = instance.GetSegment(lnWorldX, lnWorldY, lnWorldZ);

                            if (lSegment == null || !lSegment.mbInitialGenerationComplete || lSegment.mbDestroyed)
                            {
                                continue;
                            }

                            if (lSegment.mbIsEmpty)
                            {
                                continue;
                            }

                            // The HashSet limits BeginProcessing to one call per segment, however
                            // many cells that segment contributes.
                            if (lAffectedSegments.Contains(lSegment) == false)
                            {
                                lAffectedSegments.Add(lSegment);
                                lSegment.BeginProcessing();
                            }

                            count1++; //for debug


                            //	What follows will likly be deprecated, but don't have time to refine
                            if (lSegment.GetCube((long)lnWorldX, (long)lnWorldY, (long)lnWorldZ) == eCubeTypes.Air)
                            {
                                count2++; //more for debug
                            }
                            else
                            {
                                int lX;
                                lX = (int)(lnWorldX % 16);
                                int lY;
                                lY = (int)(lnWorldY % 16);
                                int lZ;
                                lZ = (int)(lnWorldZ % 16);
                                // Queue the stone block building thing
                                if (BuildFromEntity(lSegment, lX, lY, lZ, 1, 0) == false)
                                {
                                    Debug.LogWarning("Build order full after " + (count1 - count2) + " orders; suggest calling entity sleep and re-call!");
                                    return false;
                                }
                            }

                        }
                    }
                }
            }
        }
        finally
        {
            // finally runs on every exit, including the early false return, so every segment that
            // began processing ends it.
            foreach (Segment lAffectedSegment in lAffectedSegments)
            {
                lAffectedSegment.EndProcessing();
            }
            mNodeWorkerThread.KickNodeWorkerThread();
        }

        // count1 counts every cell that fell in a loaded non-empty segment, and count2 the air
        // cells among them.
        Debug.Log("Explosion deleted " + count1 + " and skipped " + count2);
        return true;
    }

    //exactly the same as explode, but spawns ore in some spaces and adds stalactites
    public bool ExplodeWithStalactites(long WorldX, long WorldY, long WorldZ, int size, ushort lStalacmiteType)
    {
        int count1 = 0;
        int count2 = 0;
        int radius = size + 1;

        radius = radius * radius;
        HashSet<Segment> lAffectedSegments = new HashSet<Segment>();

        long llsX = 0;
        long llsY = 0;
        long llsZ = 0;
        Segment llSS = null;

        try
        {
            for (int y = -size; y < size + 1; y++)
            {
                for (int x = -size; x < size + 1; x++)
                {
                    for (int z = -size; z < size + 1; z++)
                    {
                        Vector3 lPoint = new Vector3(x, y, z);
                        if (lPoint.y < 0)
                        {
                            lPoint.y = lPoint.y * 2;
                        }
                        int dist = (int)lPoint.sqrMagnitude; //no need for super accuracy

                        if (dist < radius)
                        {
                            long lnWorldX = WorldX + x;
                            long lnWorldY = WorldY + y;
                            long lnWorldZ = WorldZ + z;

                            Segment lSegment = instance.GetSegment(lnWorldX, lnWorldY, lnWorldZ);

                            if (lSegment == null || !lSegment.mbInitialGenerationComplete || lSegment.mbDestroyed)
                            {
                                continue;
                            }

                            if (lSegment.mbIsEmpty)
                            {
                                continue;
                            }

                            if (lAffectedSegments.Contains(lSegment) == false)
                            {
                                lAffectedSegments.Add(lSegment);
                                lSegment.BeginProcessing();
                            }
                            count1++; //for debug
                            ushort lVal = lSegment.GetCube((long)lnWorldX, (long)lnWorldY, (long)lnWorldZ);
                            bool lbSkip = false;
                            if (TerrainData.hasEntity(lVal))
                            {
                                lbSkip = true;
                            }
                            if (TerrainData.hasObject(lVal))
                            {
                                lbSkip = true;
                            }
                            if (lVal == 23)
                            {
                                lbSkip = true;
                            }
                            if (lVal == 11)
                            {
                                lbSkip = true;
                            }
                            if (lVal == 22)
                            {
                                lbSkip = true;
                            }
                            if (lVal == 1)
                            {
                                lbSkip = true;
                            }
                            if (lVal == lStalacmiteType)
                            {
                                lbSkip = true;
                            }


                            if (lbSkip == true)
                            {
                                count2++; //more for debug
                            }
                            else
                            {
                                int lX;
                                lX = (int)(lnWorldX % 16);
                                int lY;
                                lY = (int)(lnWorldY % 16);
                                int lZ;
                                lZ = (int)(lnWorldZ % 16);
                                if (BuildFromEntity(lSegment, lX, lY, lZ, 1, 0) == false)
                                {
                                    Debug.LogWarning("Build order full after " + (count1 - count2) + " orders; suggest calling entity sleep and re-call!");
                                    return false;
                                }
                                else
                                {
                                    if (y <= -(int)(size / 2)) //stalactites, makes underground look great
                                    {
                                        if (lStalacmiteType != 0 && lY > 1 && lSegment.GetCube((long)(lnWorldX), (long)(lnWorldY - 1), (long)(lnWorldZ)) != eCubeTypes.Air)
                                        {
                                            if (random.Next(0, 100) == 0)
                                            {
                                                llSS = lSegment;
                                                llsX = lnWorldX;
                                                llsY = lnWorldY - 1;
                                                llsZ = lnWorldZ;
                                            }
                                        }
                                    }
                                }
                            }


                        }
                    }
                }
            }
        }
        finally
        {
            foreach (Segment lAffectedSegment in lAffectedSegments)
            {
                lAffectedSegment.EndProcessing();
            }

            mNodeWorkerThread.KickNodeWorkerThread();
        }

        return true;
    }

    //same as explode, but leaves entities, objects and protected cube types alone
    public bool SafeExplode(long WorldX, long WorldY, long WorldZ, int size)
    {
        int count1 = 0;
        int count2 = 0;
        int radius = size + 1;

        radius = radius * radius;
        HashSet<Segment> lAffectedSegments = new HashSet<Segment>();

        try
        {
            for (int y = -size; y < size + 1; y++)
            {
                for (int x = -size; x < size + 1; x++)
                {
                    for (int z = -size; z < size + 1; z++)
                    {
                        Vector3 lPoint = new Vector3(x, y, z);
                        if (lPoint.y < 0)
                        {
                            lPoint.y = lPoint.y * 2;
                        }
                        int dist = (int)lPoint.sqrMagnitude; //no need for super accuracy

                        if (dist < radius)
                        {
                            long lnWorldX = WorldX + x;
                            long lnWorldY = WorldY + y;
                            long lnWorldZ = WorldZ + z;

                            Segment lSegment = instance.GetSegment(lnWorldX, lnWorldY, lnWorldZ);

                            if (lSegment == null || !lSegment.mbInitialGenerationComplete || lSegment.mbDestroyed)
                            {
                                continue;
                            }

                            if (lSegment.mbIsEmpty)
                            {
                                continue;
                            }

                            if (lAffectedSegments.Contains(lSegment) == false)
                            {
                                lAffectedSegments.Add(lSegment);
                                lSegment.BeginProcessing();
                            }
                            count1++; //for debug
                            ushort lVal = lSegment.GetCube(lnWorldX, lnWorldY, lnWorldZ);
                            bool lbSkip = TerrainData.hasEntity(lVal)
                                || TerrainData.hasObject(lVal)
                                || lVal == 23
                                || lVal == 11
                                || lVal == 22
                                || lVal == 1;

                            if (lbSkip == true)
                            {
                                count2++; //more for debug
                            }
                            else
                            {
                                int lX = (int)(lnWorldX % 16);
                                int lY = (int)(lnWorldY % 16);
                                int lZ = (int)(lnWorldZ % 16);
                                if (BuildFromEntity(lSegment, lX, lY, lZ, 1, 0) == false)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            foreach (Segment lAffectedSegment in lAffectedSegments)
            {
                lAffectedSegment.EndProcessing();
            }

            mNodeWorkerThread.KickNodeWorkerThread();
        }

        return true;
    }


    /// <summary>
    /// Replaces solid voxels in a squashed sphere with lType at its default value. Entity, object
    /// and reinforced cubes, and cubes already of lType, are left alone. It uses &lt;=, so boundary
    /// cells count, unlike Explode. Air cells in the lower part that have a solid cube beneath get
    /// ArachnidRock with a 1-in-50 chance.
    /// </summary>
    public bool GenerateShell(long WorldX, long WorldY, long WorldZ, int size, ushort lType)
    {
        int count1 = 0;
        int count2 = 0;
        int radius = size + 1;

        radius = radius * radius;
        ushort lOre = TerrainData.GetDefaultValue(lType);
        HashSet<Segment> lAffectedSegments = new HashSet<Segment>();
        try
        {
            for (int y = -size; y < size + 1; y++)
            {
                for (int x = -size; x < size + 1; x++)
                {
                    for (int z = -size; z < size + 1; z++)
                    {
                        Vector3 lPoint = new Vector3(x, y, z);
                        if (lPoint.y < 0)
                        {
                            lPoint.y = lPoint.y * 2;
                        }
                        int dist = (int)lPoint.sqrMagnitude; //no need for super accuracy

                        if (dist <= radius)
                        { //inverted compared to explosion, so we don't wipe out big chunks of the tunnel
                            long lnWorldX = WorldX + x;
                            long lnWorldY = WorldY + y;
                            long lnWorldZ = WorldZ + z;

                            Segment lSegment = instance.GetSegment(lnWorldX, lnWorldY, lnWorldZ);

                            if (lSegment == null || !lSegment.mbInitialGenerationComplete || lSegment.mbDestroyed)
                            {
                                continue;
                            }

                            if (lSegment.mbIsEmpty)
                            {
                                continue;
                            }

                            int lnOffsetX = (int)(lnWorldX % 16);
                            int lnOffsetY = (int)(lnWorldY % 16);
                            int lnOffsetZ = (int)(lnWorldZ % 16);
                            count1++; //for debug
                            ushort currentCube = lSegment.GetCube((long)lnWorldX, (long)lnWorldY, (long)lnWorldZ);
                            if (currentCube == eCubeTypes.Air)
                            { //2 ores in the ground, add extra at the top so the underground looks better


                                count2++; //more for debug
                                // Integer division sets the threshold: for size 5 this keeps y <=
                                // -2.
                                if (y <= -(int)(size / 2))
                                {
                                    // lnOffsetY > 1 keeps the cell below within this segment's
                                    // range.
                                    if (lnOffsetY > 1 && lSegment.GetCube((long)(lnWorldX), (long)(lnWorldY - 1), (long)(lnWorldZ)) != eCubeTypes.Air) //make sure there's something to stick to.
                                    {
                                        if (random.Next(0, 50) == 0)
                                        {
                                            //another quick way of putting ideal ore in empty space
                                            BuildFromEntity(lSegment, lnWorldX, lnWorldY, lnWorldZ, eCubeTypes.ArachnidRock, TerrainData.GetDefaultValue(eCubeTypes.ArachnidRock));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                bool lbSkip = false;
                                if (TerrainData.hasEntity(currentCube))
                                {
                                    lbSkip = true;
                                }
                                if (TerrainData.hasObject(currentCube))
                                {
                                    lbSkip = true;
                                }
                                if (currentCube == eCubeTypes.ReinforcedCobble)
                                {
                                    lbSkip = true;
                                }
                                if (currentCube == eCubeTypes.ReinforcedWood)
                                {
                                    lbSkip = true;
                                }
                                if (currentCube == eCubeTypes.ReinforcedRock)
                                {
                                    lbSkip = true;
                                }
                                if (currentCube == lType) //else you play whackamole with veins X_X
                                {
                                    lbSkip = true;
                                }

                                if (lbSkip == true)
                                {
                                    count2++; //more for debug
                                }
                                else
                                {
                                    // Only segments that receive a replace order are wrapped in
                                    // BeginProcessing and EndProcessing here.
                                    if (lAffectedSegments.Contains(lSegment) == false)
                                    {
                                        lAffectedSegments.Add(lSegment);
                                        lSegment.BeginProcessing();
                                    }

                                    if (BuildFromEntity(lSegment, lnOffsetX, lnOffsetY, lnOffsetZ, lType, lOre) == false)
                                    {
                                        return false;
                                    }

                                }
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            foreach (Segment lAffectedSegment in lAffectedSegments)
            {
                lAffectedSegment.EndProcessing();
            }
            mNodeWorkerThread.KickNodeWorkerThread();
        }

        return true;
    }

    /// <summary>
    /// Picks the command from old and new cube kinds, using the codes that the network mapping
    /// below gives Build (0), Delete (1) and Replace (3). Transparent is tested before hollow, so a
    /// cube that is both counts as transparent. For example, transparent to solid gives 0, solid to
    /// transparent or hollow gives 1, and solid to solid or hollow to hollow gives 3.
    /// </summary>
    public static byte GetBuildCommand(ushort oldCube, ushort newCube)
    {
        if (CubeHelper.IsCubeTransparent(oldCube))
        {
            if (CubeHelper.IsCubeTransparent(newCube))
            {
                return 3;
            }
            else
            {
                return 0;
            }
        }
        else if (CubeHelper.IsCubeHollow(oldCube))
        {
            if (CubeHelper.IsCubeTransparent(newCube))
            {
                return 1;
            }
            else if (CubeHelper.IsCubeHollow(newCube))
            {
                return 3;
            }
            else
            {
                return 0;
            }
        }
        else
        {
            if (CubeHelper.IsCubeTransparent(newCube) || CubeHelper.IsCubeHollow(newCube))
            {
                return 1;
            }
            else
            {
                return 3;
            }
        }
    }

    /// <summary>
    /// Fixed mapping from network command to build order code. Any other value throws an
    /// AssertException, which BuildNetwork does not catch.
    /// </summary>
    byte GetBuildCommand(NetworkBuildCommand networkCommand)
    {
        switch (networkCommand)
        {
            case NetworkBuildCommand.Build:
                return 0;
            case NetworkBuildCommand.Delete:
                return 1;
            case NetworkBuildCommand.Replace:
                return 3;
            case NetworkBuildCommand.Regen:
                return 5;
            case NetworkBuildCommand.Source:
                return 2;
            case NetworkBuildCommand.Model:
                return 4;
            case NetworkBuildCommand.UpdateFlags:
                return 6;
            case NetworkBuildCommand.CreateEntity:
                return 7;
            default:
                throw new AssertException("Tried to convert unknown network command '" + networkCommand.ToString() + "' to build order command!");
        }
    }

    public void SetTestObject(Vector3 point)
    {
        testObjectPos = point;
    }

    /// <summary>
    /// Follows instance, disk thread, processor and archiver to the archiver's world path, logging
    /// an error for each missing link. Only the server path creates a disk thread.
    /// </summary>
    public static string GetWorldPath()
    {
        if (instance == null) { Debug.LogError("Can't return world path, no instance"); }
        if (instance.mDiskThread == null) { Debug.LogError("Can't return world path, no diskthread"); }
        if (instance.mDiskThread.mDiskProcessor == null) { Debug.LogError("Can't return world path, no processor"); }
        if (instance.mDiskThread.mDiskProcessor.mArchiver == null) { Debug.LogError("Can't return world path, no archiver"); }
        return instance.mDiskThread.mDiskProcessor.mArchiver.mWorldPath;
    }

    /// <summary>
    /// Marks the managed settings file dirty instead of writing it immediately. It does nothing
    /// when no file was registered, as on clients.
    /// </summary>
    public void SaveWorldSettings()
    {
        if (mWorldSettingsFile != null)
        {
            mWorldSettingsFile.MarkDirty();
        }
    }

    /// <summary>
    /// Console command. Splitting with an empty separator array splits on whitespace; exactly three
    /// integers are required. Each has mDefaultOffset added before the player is teleported with
    /// its current look direction.
    /// </summary>
    public static void Teleport(string parameters)
    {
        if (!GameState.PlayerSpawned)
        {
            Console.LogTargetFunction("No player to teleport!", ConsoleMessageType.Log);
            return;
        }

        string[] lParameters = parameters.Split(new char[0]);
        //clean empty parameters
        lParameters = ConsoleHelper.Filter(lParameters);

        if (lParameters.Length != 3)
        {
            Console.LogTargetFunction("usage: teleport <x> <y> <z>, where 0,0,0 is spawn", ConsoleMessageType.Log);
            return;
        }
        long nX, nY, nZ;
        if (!ParseCoord(lParameters[0], out nX) || !ParseCoord(lParameters[1], out nY) || !ParseCoord(lParameters[2], out nZ))
        {
            return;
        }
        nX += mDefaultOffset;
        nY += mDefaultOffset;
        nZ += mDefaultOffset;

        instance.TeleportPlayer(nX, nY, nZ, mLocalPlayer.mLook);
    }

    /// <summary>
    /// Reports a format error to the console and returns false, leaving coord at 0.
    /// </summary>
    private static bool ParseCoord(string command, out long coord)
    {
        coord = 0;
        try
        {
            coord = long.Parse(command);
        }
        catch (FormatException)
        {
            Console.LogTargetFunction("coordinate argument could not be parsed: '" + command + "'", ConsoleMessageType.Error);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Packs three components from 0 to 15 into the build value as r*256 + g*16 + b; 15, 0, 8 gives
    /// 3840 + 0 + 8 = 3848. The value is applied only when the current build type is paintable.
    /// </summary>
    public static void Paint(string parameters)
    {
        string[] lParameters = parameters.Split(new char[0]);
        //clean empty parameters
        lParameters = ConsoleHelper.Filter(lParameters);


        if (lParameters.Length != 3)
        {
            Console.LogTargetFunction("usage: paint <r> <g> <b>", ConsoleMessageType.Log);
            return;
        }
        int red = ParseColor(lParameters[0]), green = ParseColor(lParameters[1]), blue = ParseColor(lParameters[2]);

        if (red == -1 || green == -1 || blue == -1) //check for error responses
        {
            return;
        }
        ushort type = mLocalPlayer.mBuildType;
        if (CubeHelper.IsPaintable(type))
        {
            mLocalPlayer.mBuildValue = (ushort)((red << 8) + (green << 4) + (blue));
            Console.LogTargetFunction("Paint color set for: " + TerrainData.mEntries[type].Name, ConsoleMessageType.Log);
        }
        else
        {
            Console.LogTargetFunction(TerrainData.mEntries[type].Name + " is not paintable!", ConsoleMessageType.Error);
        }
    }

    /// <summary>
    /// Logs and returns -1 for input that cannot be parsed or lies outside 0 to 15, so Paint can
    /// test every component against -1.
    /// </summary>
    private static int ParseColor(string command)
    {
        int col = -1;
        try
        {
            col = int.Parse(command);
        }
        catch (FormatException) //if color fails to parse, skip
        {
            Console.LogTargetFunction("color argument could not be parsed: '" + command + "'", ConsoleMessageType.Error);
            return -1;
        }
        if (col < 0 || col > 15)
        {
            Console.LogTargetFunction("color argument out of range, use range 0 to 15 only!", ConsoleMessageType.Error);
            return -1;
        }

        return col;
    }

    /// <summary>
    /// Survival-only console command that needs a spawned player. It hides the console, kills the
    /// player through SurvivalPlayerScript and spawns the default corpse.
    /// </summary>
    public static void Kill()
    {
        if (meGameMode != eGameMode.eSurvival)
        {
            Console.LogTargetFunction("Only works in survival.", ConsoleMessageType.Error);
            return;
        }

        if (!GameState.PlayerSpawned)
        {
            Console.LogTargetFunction("No player to kill!", ConsoleMessageType.Error);
            return;
        }
        // Get survival player
        Console.Instance.Hide();
        instance.localPlayerInstance.GetComponent<SurvivalPlayerScript>().Die("Died by admin command");
        instance.localPlayerInstance.SpawnDefaultCorpse();
    }

    /// <summary>
    /// Host or single player only. Copies the player's raw world position into the world spawn,
    /// marks the settings for saving and prints the spawn relative to mDefaultOffset.
    /// </summary>
    public static void SetSpawn()
    {
        if (!mbIsServer)
        {
            Console.LogTargetFunction("Spawn command only available on single player / host", ConsoleMessageType.Error);
            return;
        }

        var lPlayer = mLocalPlayer;

        instance.mWorldData.mSpawnX = lPlayer.mnWorldX;
        instance.mWorldData.mSpawnY = lPlayer.mnWorldY;
        instance.mWorldData.mSpawnZ = lPlayer.mnWorldZ;
        instance.SaveWorldSettings();
        Console.LogTargetFunction("Spawn set to: " + (instance.mWorldData.mSpawnX - mDefaultOffset) + " " + (instance.mWorldData.mSpawnY - mDefaultOffset) + " " + (instance.mWorldData.mSpawnZ - mDefaultOffset), ConsoleMessageType.Log);
    }

    //This is called when switching out of a world
    public static void UpdateWorldPlayedTime(float lrTime)
    {
        // Overwrites the stored play time rather than adding to it, so lrTime has to be the
        // running total.
        instance.mWorldData.mrWorldTimePlayed = lrTime;
        instance.SaveWorldSettings();
    }
}
