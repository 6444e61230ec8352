/*
 * Holds one player's state: block coordinates plus offset, appearance choices, build selection and
 * subsystems for settings, inventory, waypoints, research and persistent state. The constructor
 * assigns an ID, and Initialise creates every subsystem except mInventory, which must be set
 * before RequestLoad. RequestLoad is called once, then CheckReady is polled until it returns true.
 * LowFrequencyUpdate picks up dropped items, as a server loop or a client-side collection call.
 * UnityUpdate applies pending appearance choices (mnNext*) through the Set methods and shows a
 * disconnection panel on clients.
 */
using System;
using UnityEngine;

public class Player
{

    public const float SNAP_TO_GROUND = 0.01f;

    public const float PLAYER_HEIGHT = 1.87f;

    public const float PLAYER_RADIUS = 0.3f;

    public const float PLAYER_EYE_LEVEL = 1.745f;

    public const long PLAYER_WANDER_LIMIT = 40;

    public const float JetpackBoost = 0.4f;

    public const float JetpackPowerUse = 0.5f;

    /// <summary>
    /// Shared by all players and only ever incremented, so each Player built in this process gets a
    /// distinct ID.
    /// </summary>
    public static int NextPlayerID = 0;

    public int mnID;

    public string mUserName;

    public ulong mUserID;

    public Vector3 mLook = Vector3.forward;

    public bool mbAFK;

    public bool mbTyping;

    public WorldFrustrum mFrustrum;

    public bool mbIsLocalPlayer;

    /// <summary>
    /// Whole block coordinates; mBlockOffset is passed beside them to the item collection calls.
    /// </summary>
    public long mnWorldX;

    public long mnWorldY;

    public long mnWorldZ;

    public Vector3 mBlockOffset;

    public Vector3 mVelocity;

    public Vector3 mForward;

    public ushort mBuildType;

    public ushort mBuildValue;

    public int mBuildItem;

    public eWeaponType mCurrentWeapon;

    /// <summary>
    /// -1 means unset; UnityUpdate compares each mnNext* value with its mnCurrent* value and calls
    /// the matching Set method when they differ.
    /// </summary>
    public int mnCurrentGender = -1;

    public int mnCurrentSkin = -1;

    public int mnCurrentHelmet = -1;

    public int mnNextGender = -1;

    public int mnNextSkin = -1;

    public int mnNextHelmet = -1;

    public PlayState meState;

    public int mnTorchLightLevel;

    public bool mbJetPackActive;

    public PlayerAnimationState meAnimationState;

    public bool mbLoadRequested;

    public bool mbHasMK2BuildGun;

    public float mrNetworkPowerNormalised;

    public float mrConnectionTime;

    /// <summary>
    /// Latched by CheckReady once every required subsystem reports ready.
    /// </summary>
    public bool mbInited;

    public PlayerInventory mInventory;

    public PlayerWorldSettings mSettings;

    public WaypointManager mWaypointManager;

    public PlayerResearch mResearch;

    public PlayerPersistentState mPersistentState;

    public NetworkServerConnection mConnection;

    public Workshop mWorkshop;

    public bool mbHasGameObject;

    public GameObject mGameObject;

    public double mLastUpdateTime;

    /// <summary>
    /// Counts UnityUpdate calls; the value 1 marks the first call.
    /// </summary>
    int mnUpdates;

    bool mbDisconnectedShown;

    public Player()
    {
        // Post-increment: the first Player gets ID 0 and leaves the counter at 1.
        mnID = NextPlayerID++;
        meAnimationState = PlayerAnimationState.Idle;
        meState = PlayState.Normal;
    }

    public void Initialise()
    {
        mSettings = new PlayerWorldSettings(this);
        mWaypointManager = new WaypointManager(this);

        // With shared research, every player points at the same PlayerResearch object, which is
        // why CleanUp only cleans it through the local player.
        if (!PlayerResearch.mbShareResearch)
            mResearch = new PlayerResearch(this);
        else
            mResearch = PlayerResearch.mSharedResearch;

        mPersistentState = new PlayerPersistentState(this);
    }

    public void CleanUp()
    {
        // On clients, CleanUp returns without touching any subsystem.
        if (!WorldScript.mbIsServer)
            return;

        if (mPersistentState != null)
            mPersistentState.CleanUp();
        if (mInventory != null)
            mInventory.CleanUp();
        if (mSettings != null)
            mSettings.CleanUp();
        if (mPersistentState != null)
            mPersistentState.CleanUp();
        if (mWaypointManager != null)
            mWaypointManager.CleanUp();
        if (mResearch != null)
        {
            // With shared research, remote players skip this, so the shared object is cleaned only
            // through the local player.
            if (!PlayerResearch.mbShareResearch || mbIsLocalPlayer)
                mResearch.CleanUp();
        }
    }

    public void RequestLoad(eGameMode mode)
    {
        // A second call throws, even with a different mode.
        if (mbLoadRequested)
            throw new AssertException("Player " + mUserName + " was already requested for load!");

        mSettings.RequestLoad();
        mInventory.RequestLoad();
        mWaypointManager.RequestLoad();
        // Research and persistent state load only in survival; CheckReady checks the same pair
        // only for that mode, so both calls should get the same mode.
        if (mode == eGameMode.eSurvival)
        {
            mResearch.RequestLoad();
            mPersistentState.RequestLoad();
        }

        mbLoadRequested = true;
    }

    /// <summary>
    /// Checks subsystems in a fixed order and returns false at the first one not ready; once all
    /// pass, mbInited makes later calls return true at once.
    /// </summary>
    public bool CheckReady(eGameMode mode)
    {
        if (mbInited)
            return true;

        if (!mSettings.CheckReady())
            return false;
        if (!mInventory.CheckReady())
            return false;
        if (!mWaypointManager.CheckReady())
            return false;
        if (mode == eGameMode.eSurvival)
        {
            if (!mResearch.CheckReady())
                return false;
            if (!mPersistentState.CheckReady())
                return false;
        }
        mbInited = true;
        return true;
    }

    public void LowFrequencyUpdate()
    {
        if (meState == PlayState.Dead)
            return;

        // Waypoints update for the local player on both server and client.
        if (WorldScript.mLocalPlayer == this)
        {
            mWaypointManager.LowFrequencyUpdate();
        }

        if (WorldScript.mbIsServer)
        {
            if (mbAFK)
                return;

            if (PersistentSettings.mbHeadlessServer && WorldScript.mLocalPlayer == this)
                return;

            if (mInventory.CountFreeSlots() == 0)
                return;

            if (meState == PlayState.Dead)
                return;

            // Collects at most 100 items per call; the loop ends early when no item is found (i is
            // set to 100), when the inventory refuses an item, or when the last free slot fills.
            for (int i = 0; i < 100; i++)
            {
                // The search is centred one block above the player's Y coordinate.
                DroppedItemData lItem = ItemManager.instance.UpdateCollection(mnWorldX, mnWorldY + 1, mnWorldZ, mBlockOffset, 5f, 1.5f, 5f, 99999);
                if (lItem != null)
                {
                    // A refused item is dropped again with its recorded segment, position and
                    // velocity, and collection stops for this call.
                    if (!mInventory.AddItem(lItem.mItem))
                    {
                        ItemManager.instance.DropItem(lItem.mItem, lItem.mSegment, lItem.mWorldX, lItem.mWorldY, lItem.mWorldZ, lItem.mVelocity);
                        if (NetworkManager.mbHostingServer)
                            NetworkManager.instance.mServerThread.mDroppedItemDeletions.Enqueue(lItem);
                        return;
                    }
                    else
                    {
                        // The local player's pickup is recorded directly on the local player
                        // instance; a remote player's item is queued on its connection.
                        if (WorldScript.mLocalPlayer == this)
                            WorldScript.instance.localPlayerInstance.mLastCollectedItem = lItem.mItem;
                        else
                            mConnection.mDroppedItemPickups.Enqueue(lItem.mItem);

                        if (NetworkManager.mbHostingServer)
                            NetworkManager.instance.mServerThread.mDroppedItemDeletions.Enqueue(lItem);

                        if (mInventory.CountFreeSlots() == 0)
                            return;
                    }
                }
                else
                {
                    i = 100;
                }
            }
        }
        else
        {
            // Clients collect only while their connection is in the Playing state and the
            // inventory has space; the actual work happens in UnityUpdate of ItemManager's client
            // collection call.
            if (mConnection == null)
                return;
            if (mConnection.mState != eNetworkConnectionState.Playing)
                return;
            if (mInventory.CountFreeSlots() == 0)
                return;
            ItemManager.instance.UpdateClientCollection(mnWorldX, mnWorldY + 1, mnWorldZ, mBlockOffset, 5f, 1.5f);
        }
    }

    private void DisconnectedPanelClosed(bool ok)
    {
        UIManager.instance.HideConfirmationPanel();
    }

    public void UnityUpdate()
    {
        // A new System.Random is made each time, and Next(0, 3) returns 0, 1 or 2; gender gets no
        // random pick and falls to 1 below.
        if (mnNextHelmet == -1)
            mnNextHelmet = new System.Random().Next(0, 3);
        
        if (mnNextSkin == -1)
            mnNextSkin = new System.Random().Next(0, 3);

        if (mnNextSkin == -1)
        {
            Debug.LogWarning("Player::UnityUpdate has a mnNextSkin of -1 - overriding to 1!");
            mnNextSkin = 1;
        }
        if (mnNextHelmet == -1)
        {
            Debug.LogWarning("Player::UnityUpdate has a mnNextHelmet of -1 - overriding to 1!");
            mnNextHelmet = 1;
        }
        if (mnNextGender == -1)
        {
            Debug.LogWarning("Player::UnityUpdate has a mnNextGender of -1 - overriding to 1!");
            mnNextGender = 1;
        }

        // A value that a Set method rejects by range stays pending and is retried every frame;
        // SetSkin instead resets a refused skin to the current one, so from -1 a new random skin
        // is drawn next frame.
        if (mnNextSkin != mnCurrentSkin)
            SetSkin(mnNextSkin);
        if (mnNextHelmet != mnCurrentHelmet)
            SetHelmet(mnNextHelmet);
        if (mnNextGender != mnCurrentGender)
            SetGender(mnNextGender);

        mrConnectionTime += Time.deltaTime;

        mnUpdates++;
        mWaypointManager.UnityUpdate();

        // Fires once per remote Player object, on its first update.
        if (mnUpdates == 1 && !mbIsLocalPlayer)
            Achievements.instance.NetworkPlayerJoined();

        if (!WorldScript.mbIsServer && !mbDisconnectedShown)
        {
            // The panel is shown once, so closing it leaves it closed.
            if (NetworkManager.instance.mClientThread == null)
            {
                UIManager.instance.ShowConfirmationPanel("Disconnected!", "It looks like you've been disconnected!\nMore information will be added soon!\n", "Sorry", null, DisconnectedPanelClosed);
                mbDisconnectedShown = true;
            }
            else
            {
                // This message ends with the connection state name; the one above is used when no
                // client thread exists.
                if (NetworkManager.instance.mClientThread.mConnectionState == eNetworkConnectionState.Closing || NetworkManager.instance.mClientThread.mConnectionState == eNetworkConnectionState.NotConnected)
                {
                    UIManager.instance.ShowConfirmationPanel("Disconnected!", "It looks like you've been disconnected!\nMore information will be added soon!\n" + NetworkManager.instance.mClientThread.mConnectionState.ToString(), "Sorry", null, DisconnectedPanelClosed);
                    mbDisconnectedShown = true;
                }
            }
        }
    }

    /// <summary>
    /// The local player is moved at once; on the server, a remote player's target and look are
    /// stored on its connection with mbDoTeleport set last; on a client, a call for a remote player
    /// does nothing.
    /// </summary>
    public void TeleportTo(long x, long y, long z, Vector3 look)
    {
        if (this == WorldScript.mLocalPlayer)
            WorldScript.instance.TeleportPlayer(x, y, z, look);
        else if (WorldScript.mbIsServer)
        {
            mConnection.mTeleportTarget = new CubeCoord(x, y, z);
            mConnection.mTeleportLook = look;
            mConnection.mbDoTeleport = true;
        }
    }

    /// <summary>
    /// The permission check runs before the range check; a non-empty string means refused. A skin
    /// in range is applied, the local player's pet and spider are reskinned by name, clients flag
    /// the choice for sending, and persistent state is marked dirty.
    /// </summary>
    public void SetSkin(int lnSkin)
    {
        string lCannot = NetworkPlayerSkin.CheckSkinPermissions(lnSkin);
        if (lCannot != string.Empty)
        {
            Debug.LogError("Failed to set skin " + lnSkin + ".[" + lCannot + "]");
            mnNextSkin = mnCurrentSkin;
            return;
        }

        if (lnSkin < 0)
            return;
        if (lnSkin >= NetworkPlayerSkin.NUM_SKINS)
            return;

        mnCurrentSkin = lnSkin;
        mnNextSkin = lnSkin;
        Debug.Log("Player chose skin " + lnSkin);

        if (mbIsLocalPlayer)
        {
            String name = GameManager.instance.networkPlayerPrefab.GetComponent<NetworkPlayerSkin>().SkinNames[mnCurrentSkin];
            WorldScript.instance.mPlayerPet.GetComponent<ARTHERSkin>().AssignSkinByName(name);
            SpiderSkin.instance.AssignSkinByName(name);
        }

        if (!WorldScript.mbIsServer)
            NetworkManager.instance.mClientThread.mbSendSelectionChange = true;
        mPersistentState.MarkDirty();
    }

    /// <summary>
    /// Accepts genders 0 to 2; anything else returns without change, leaving the pending value in
    /// place.
    /// </summary>
    void SetGender(int lnGender)
    {
        if (lnGender < 0)
            return;
        if (lnGender >= 3)
            return;

        mnCurrentGender = lnGender;
        mnNextGender = lnGender;
        Debug.Log("Player chose gender " + lnGender);

        if (!WorldScript.mbIsServer)
            NetworkManager.instance.mClientThread.mbSendSelectionChange = true;
        mPersistentState.MarkDirty();
    }

    /// <summary>
    /// Accepts values from 0 up to NUM_HELMETS minus one, with the same send and dirty steps as
    /// SetSkin.
    /// </summary>
    public void SetHelmet(int lnHelmet)
    {
        if (lnHelmet < 0)
            return;
        if (lnHelmet >= NetworkPlayerSkin.NUM_HELMETS)
            return;

        mnCurrentHelmet = lnHelmet;
        mnNextHelmet = lnHelmet;
        Debug.Log("Player chose helmet " + lnHelmet);

        if (!WorldScript.mbIsServer)
            NetworkManager.instance.mClientThread.mbSendSelectionChange = true;
        mPersistentState.MarkDirty();
    }

    public delegate bool CanPickupItem(ItemBase itemPayload);

    /// <summary>
    /// Items the player has not researched show as "Unknown Material", but the stack size is still
    /// shown; N0 groups thousands, so 1500 gives "1,500x Name" under a culture that uses commas.
    /// </summary>
    public string GetItemName(ItemBase lItem)
    {
        string lName;

        if (mResearch.IsKnown(lItem))
            lName = ItemManager.GetItemName(lItem);
        else
            lName = "Unknown Material";

        int lnStackSize = ItemManager.GetCurrentStackSize(lItem);

        return string.Format("{0:N0}x {1}", lnStackSize, lName);
    }

    /// <summary>
    /// Same rule as GetItemName, keyed by cube type and value, with no count.
    /// </summary>
    public string GetCubeName(ushort type, ushort value)
    {
        string lName;
        
        if (mResearch.IsKnown(type, value))
            lName = TerrainData.GetIconNameForValue(type, value);
        else
            lName = "Unknown Material";

        return lName;
    }
}
