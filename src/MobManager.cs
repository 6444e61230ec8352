/*
 * Keeps the registry of live mobs, creates them by type, and moves them between world segments.
 * The registry is a list of slots: each mob is registered with both its segment and this list when
 * spawned, and destroying it clears its slot to null so the slot can be reused. On each tick,
 * MobUpdate updates every active mob, refreshes the per-type counts and, on a hosting server,
 * queues mobs for network sync. The queues for creations, updates and deletions on the server
 * thread are filled from SpawnMob, MobUpdate, IncidentalNetworkSync and DestroyMob. The
 * constructor publishes the static instance, so one manager must exist before CreateMobInstance or
 * SpawnMob is called through it.
 */
using System.Collections.Generic;
using System.Threading;
using System;
using UnityEngine;


public class MobManager
{
    /// <summary>
    /// Seconds that must pass between rounds of IncidentalNetworkSync; the countdown is reduced by
    /// the mob thread's previous time step.
    /// </summary>
    public const float INCIDENTAL_UPDATE_TIME = 1;
    /// <summary>
    /// Smallest number of list slots visited per sync round, however few mobs there are.
    /// </summary>
    public const int UPDATE_AMOUNT = 10;

    object Lock = new object();
    /// <summary>
    /// Guards only nextID, so server and client ID assignment can run from more than one thread.
    /// </summary>
    object IDLock = new object();
	public static MobManager instance;

    /// <summary>
    /// Slots may be null after RemoveMob or RemoveClientMob; every loop over this list checks for
    /// that and for mbActive.
    /// </summary>
    public List<MobEntity> mActiveMobs;

    MobUpdateThread mMobThread;

    int nextID;

    public static int mnActiveMobCount;
    /// <summary>
    /// Divisor for the list size: above UPDATE_AMOUNT * UpdateDivRate (40) slots, one round visits
    /// a quarter of them.
    /// </summary>
    public static int UpdateDivRate = 4;
    float incidentalTimer;
    /// <summary>
    /// Slot where the next sync round resumes, so rounds walk the list in turn rather than always
    /// from the start.
    /// </summary>
    int incidentalIndex;
    int incidentalUpdateAmount = 10;

    // wasps are evil so they need their own data alas
    public static int[] maActiveMobCount;
    public MobManager()
    {
        instance = this;
        mActiveMobs = new List<MobEntity>();

        incidentalIndex = 0;
        // Indexed by (int)MobType, so every MobType value counted in MobUpdate must be below 23.
        maActiveMobCount = new int[23];
    }

    public void StartThread()
    {
        // Only creates the thread object; CleanUp later hands it the shutdown call.
        mMobThread = new MobUpdateThread();
    }

    public void CleanUp()
    {
        if(mActiveMobs.Count > 0)
        {
            foreach(MobEntity mob in mActiveMobs)
            {
                if(mob == null)
                    continue;

                // Drop game objects
                if(mob.mWrapper != null)
                {
                    SpawnableObjectManagerScript.instance.ClearObject(mob.mWrapper);
                    mob.mWrapper = null;
                }
            }
            mActiveMobs.Clear();
        }

        if(mMobThread != null)
            mMobThread.CleanUp();
    }

    int GetNewID()
    {
        Monitor.Enter(IDLock);
        try 
        {
            // Post-increment returns the old value, so the first ID handed out is 0 and each call
            // gets a different number.
            return nextID++;
        }
        finally 
        {
            Monitor.Exit(IDLock);
        }
    }

    public MobEntity CreateMobInstance(MobType type)
    {
        MobEntity mob = null;

		switch (type)
		{
			case MobType.TestMob:
				mob = new TestMob();
				break;
            // Logs and leaves mob null, so this type also reaches the "Unknown mobtype" error
            // below and returns null.
            case MobType.Wasp:
                Debug.LogError("Please don't spawn me, I am outdated");
                break;
            case MobType.TD_Wasp:
                mob = new TD_WaspMob(TD_WaspMob.eWaspType.Normal);
                break;
            case MobType.TD_Wasp_Fast:
                mob = new TD_WaspMob(TD_WaspMob.eWaspType.Fast);
                break;
            case MobType.TD_Wasp_Heavy:
                mob = new TD_WaspMob(TD_WaspMob.eWaspType.Heavy);
                break;
            case MobType.TD_Wasp_Boss:
                mob = new TD_WaspMob(TD_WaspMob.eWaspType.Boss);
                break;
            case MobType.TD_RobotWasp:
                mob = new TD_WaspMob(TD_WaspMob.eWaspType.Robot);
                break;
            case MobType.TD_TunnelNuker:
                mob = new TD_TunnelNuker();
                break;
            case MobType.WormBoss:
                mob = new WormBoss(WormBoss.eBossType.eSurface);
                break;
            case MobType.WormBossLava:
                mob = new WormBoss(WormBoss.eBossType.eLava);
                break;
			case MobType.OozeBlob:
				mob = new BlobMob();
				break;
            case MobType.HiveConveyorMynock:
                mob = new HiveMob();
                break;
            case MobType.CamoBot:
                mob = new CamoBotMob();
                break;
            case MobType.Minecart:
                mob = new Minecart_Entity(Minecart_Entity.eMinecartType.Basic);
                break;
            case MobType.Minecart_T2:
                mob = new Minecart_Entity(Minecart_Entity.eMinecartType.Fast);
                break;
            case MobType.Minecart_T3:
                mob = new Minecart_Entity(Minecart_Entity.eMinecartType.Large);
                break;
            case MobType.MoleMachine_T1:
                mob = new MoleMachineMob();
                break;
            case MobType.CargoLift:
                mob = new CargoLiftMob(CargoLiftMob.CargoLiftType.Basic);
                break;
		}

        if(mob == null)
        {
            Debug.LogError("Unknown mobtype: " + type);
            return null;
        }

        // A server numbers mobs in mnServerID; a client numbers its own in mnClientID and marks
        // the server ID as -1. DeserialiseMob overwrites mnServerID from the stream when the data
        // came from the network.
        if(WorldScript.mbIsServer)
        {
            mob.mnServerID = GetNewID();
            mob.mnClientID = -1;
        }
        else
        {
            mob.mnServerID = -1;
            mob.mnClientID = GetNewID();
        }

        return mob;
    }

    // Completely destroys a mob, removing it from any game items it may be in
    public void DestroyMob(MobEntity mob)
    {
        // Cleared first so that MobUpdate, GetMobByID and sync rounds skip the mob even before its
        // slot is nulled; mSegment must be set, since it is used next.
        mob.mbActive = false;
        // remove from segment item list
        mob.mSegment.RemoveMob(mob, true);
        mob.DropGameObject(); // remove the visible object

        // announce the deletion to all clients
        if(NetworkManager.mbHostingServer)
        {
            NetworkManager.instance.mServerThread.mMobDeletions.Enqueue(mob);
        }
    // mark as available for reuse
        RemoveMob(mob);
    }

    /// <summary>
    /// Runs every active mob's own update, then copies its new position to its wrapper so the
    /// visible object follows it within the same tick.
    /// </summary>
    public void MobUpdate()
    {
        if(GameState.State != GameStateEnum.Playing)
        {
            return;
        }
        
        // Counters are rebuilt from scratch each tick, so they only describe mobs that were active
        // during this pass.
        mnActiveMobCount = 0;
        for(int i = 0; i < 23; ++i)
        {
            maActiveMobCount[i] = 0;
        }
        int goons=0;
        int td_goons=0;
        for (int i = 0; i < mActiveMobs.Count; i++)
        {
            MobEntity mob = mActiveMobs[i];

            if(mob == null || !mob.mbActive)
                continue;

            // Wasps share one MobType value, so their per-kind count is taken from mWaspType.
            if(mob.mType == MobType.TD_Wasp)
            {
                TD_WaspMob.eWaspType waspType = (mob as TD_WaspMob).mWaspType;
                if(waspType == TD_WaspMob.eWaspType.Fast)
                    maActiveMobCount[(int)MobType.TD_Wasp_Fast]++;
                if(waspType == TD_WaspMob.eWaspType.Normal)
                    maActiveMobCount[(int)MobType.TD_Wasp]++;
                if(waspType == TD_WaspMob.eWaspType.Boss)
                    maActiveMobCount[(int)MobType.TD_Wasp_Boss]++;
                if(waspType == TD_WaspMob.eWaspType.Heavy)
                    maActiveMobCount[(int)MobType.TD_Wasp_Heavy]++;
                if(waspType == TD_WaspMob.eWaspType.Robot)
                    maActiveMobCount[(int)MobType.TD_RobotWasp]++;
            }
            else
            {
                // Any type other than TD_Wasp is counted under its own enum value.
                maActiveMobCount[(int)mob.mType]++;
            }
            
            mnActiveMobCount++;
            mob.MobUpdate();

            if(mob.mWrapper != null)
            {
                mob.mWrapper.mnX = mob.mnX;
                mob.mWrapper.mnY = mob.mnY;
                mob.mWrapper.mnZ = mob.mnZ;
            }

            // was updated but will not send events, means we've got to send this thing now
            if(WorldScript.mbIsServer && NetworkManager.mbHostingServer && mob.mbNetworkUpdateRequested)
            {
                // Clearing the flag after queuing stops the same mob from being queued again next
                // tick unless it asks again.
                NetworkManager.instance.mServerThread.mMobUpdates.Enqueue(mob);
                mob.mbNetworkUpdateRequested = false;
            }
        }

        if(WorldScript.mbIsServer && NetworkManager.mbHostingServer)
        {
            IncidentalNetworkSync();
        }
    }

    void IncidentalNetworkSync()
    {
        int updates = 0;

		int arrayCount = mActiveMobs.Count;
        if (arrayCount == 0) { return; }
        // Example with a time step of 0.25: the timer goes 1, 0.75, 0.5, 0.25, 0, and the round
        // runs on the call that finds it at 0 or below, resetting it to 1.
        if(incidentalTimer > 0)
        {
            incidentalTimer -= MobUpdateThread.mrPreviousUpdateTimeStep;
            return;
        }
        else 
        {
            incidentalTimer = INCIDENTAL_UPDATE_TIME;
        }

        int updateAmount;
        // Example: 100 slots give 100/4 = 25 visits per round; 20 slots give 5, which is raised to
        // 10.
        if ( (arrayCount / MobManager.UpdateDivRate) < MobManager.UPDATE_AMOUNT)
        {
            updateAmount = MobManager.UPDATE_AMOUNT;
        }
        else
        {
            updateAmount = (arrayCount / MobManager.UpdateDivRate);
        }

        int i = this.incidentalIndex;
        int processed = 0;
        for (int count = 0; count < updateAmount; count++)
        {
            // processed caps visits at the list size, so even with the budget raised by empty
            // slots, no slot is visited twice in one round.
            if (processed >= arrayCount)
                break;

            if (i >= arrayCount)
            {
                this.incidentalIndex = 0;
                i = 0;
            }

            MobEntity mob = mActiveMobs[i];
            i ++;
            processed ++;

            if(mob == null || !mob.mbActive)
            {
                // If inactive, let's do another stack, we don't want to waste our processing time
                updateAmount++;
                continue;
            }

            NetworkManager.instance.mServerThread.mMobUpdates.Enqueue(mob);
            mob.mbNetworkUpdateRequested = false;
            updates ++;
        }
        // Wraps the saved index so the next round starts inside the list even if it shrank or the
        // loop ended at its end.
        if (i >= arrayCount)
        {
            this.incidentalIndex = 0;
            i = 0;
        }
        this.incidentalIndex = i;
    }

    public bool MoveMob( MobEntity mob, long newX, long newY, long newZ, Vector3 newOffset )
    {
        // Any coordinate below 100000 throws, so callers must pass absolute world coordinates.
        if(newX < 100000)
        {
            throw new System.Exception("Error, either you travelled 500 light years, or the mob " + mob.mType + " is lost! X is " + newX);
        }
        if(newY < 100000)
        {
            throw new System.Exception("Error, either you travelled 500 light years, or the mob " + mob.mType + " is lost! Y is " + newY);
        }
        if(newZ < 100000)
        {
            throw new System.Exception("Error, either you travelled 500 light years, or the mob " + mob.mType + " is lost! Z is " + newZ);
        }
        // Are we changing segments?
        long sx, sy, sz;
        WorldHelper.GetSegmentCoords(newX, newY, newZ, out sx, out sy, out sz);
        if(mob.mSegment.baseX != sx || mob.mSegment.baseY != sy || mob.mSegment.baseZ != sz)
        {
            // World position would indicate we're no longer in this segment, so change segment
            // ideally this won't happen too often as it would be oh so silly
            Segment segment = WorldScript.instance.GetSegment(sx, sy, sz);

            // GetSegment returned the current segment, so only the position is written and the
            // segment lists stay as they are.
            if(segment == mob.mSegment)
            {
                Debug.LogError ("Whilst we think we just moved between segments, it turns out that we're actually still in the same segment, so don't do this");

                mob.mnX = newX;
                mob.mnY = newY;
                mob.mnZ = newZ;
                mob.mBlockOffset = newOffset;

                return true;
            }

            // cannot switch to a null segment
            if(segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed)
            {
                // Both branches return false without touching the mob, so the caller keeps its old
                // position and segment.
                if(segment == null)
                    // new segment was removed from adjacency cache or wasInitialised
                    return false;
                else
                // new segment is not generated yet or being destroyed
                    return false;
            }

            // Swap out old segment
            mob.mSegment.RemoveMob(mob, true);

            // The mob leaves the old segment's list before joining the new one, so it is never
            // held in two segments at once.
            mob.mSegment = segment;
            segment.AddMob(mob, true);
            mob.mbMovedToNewSegment = true;

		    // The visible object follows the new segment: created if that segment is in the local
		    // frustum, dropped if not.
		    if (segment.mbInLocalFrustrum)
            {
				if (mob.mWrapper == null)
				{
					mob.SpawnGameObject();
				}
			}
			else
			{
				if (mob.mWrapper != null)
				{
					mob.DropGameObject();
				}
			}
        }

        // The position is written only after any segment change has succeeded.
        mob.mnX = newX;
        mob.mnY = newY;
        mob.mnZ = newZ;
        mob.mBlockOffset = newOffset;

        return true;
    }

    /// <summary>
    /// Matches on mnServerID only, so a mob made on a client by CreateMobInstance (server ID -1)
    /// can't be found by its client ID here.
    /// </summary>
    public MobEntity GetMobByID(int lnID)
    {
        // An ID of -1 is logged but the search still runs.
        if(lnID == -1)
            Debug.LogError("Derp, can't get mob ID -1");
        
        for (int i = 0; i < mActiveMobs.Count; i++)
        {
            MobEntity mob = mActiveMobs[i];
            if(mob == null || !mob.mbActive)
                continue;

            if(mob.mnServerID == lnID)
            {
                return mob;
            }
        }
        return null;
    }

    // Add a mob manually into the grid system
    public void AddMob(MobEntity mob)
    {
        // Unlike SpawnMob, this doesn't add the mob to a segment, set its position, queue a
        // network creation or spawn a game object.
        StoreMob(mob);
        mob.Init();
    }


    // Spawn mob at specified segment/location
    public MobEntity SpawnMob(MobType type, Segment segment, long x, long y, long z, Vector3 blockOffset, Vector3 look )
    {
        // Spawns with no flags.
        return SpawnMob(type, segment, x, y, z, blockOffset, look, (byte)0);
    }
    public MobEntity SpawnMob(MobType type, Segment segment, long x, long y, long z, Vector3 blockOffset, Vector3 look, byte eflags )
    {
        if(segment == null)
        {
            Debug.LogWarning("Error can't spawn mob into NULL segment!");
            return null;
        }

        MobEntity mob = CreateMobInstance(type);

        if(mob == null)
        {
            Debug.LogError("Error, failed to spawn mob of type " + type);
            return null;
        }

        mob.mSegment = segment;
        mob.mnX = x;
        mob.mnY = y;
        mob.mnZ = z;
        // Looks longer than 2 are logged with a stack trace and normalised; DeserialiseMob only
        // normalises beyond 100.
        if(look.magnitude > 2)
        {
            Debug.LogError("Error, spawning mob type " + type + " with stupid-ass look of " + look + ":" + System.Environment.StackTrace);
            look.Normalize();
        }
        mob.mLook = look;
        mob.mBlockOffset = blockOffset;
        mob.meFlags = eflags;
        // Register with the segment we are in
        segment.AddMob(mob, true);

        // Find client ID and register ourselves with the mob handler
        StoreMob(mob);

        mob.Init();
        
        // Every spawn overwrites these Holobase fields with the new mob's Unity position and
        // facing.
        Vector3 mobPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(x,y,z);
        Holobase.mExternalMobSpawn = mobPos;
        Holobase.mExternalMobFwd = look;
        // Everything must be done server-side, and then sent to the client
        if(!WorldScript.mbIsServer)
        {
            // A client spawn is only warned about; the mob is still created locally.
            Debug.LogError("Warning! Mob spawned by client - this will NOT be syncronised! Did you really mean to do this?" + type);
        }

        if(NetworkManager.mbHostingServer)
        {
            NetworkManager.instance.mServerThread.mMobCreations.Enqueue(mob); // let all the clients know of the new creation
        }
        
        // Mobs spawned outside the local frustum get no game object until MoveMob brings them into
        // a visible segment.
        if(segment.mbInLocalFrustrum)
        {
            mob.SpawnGameObject();
        }

        return mob;
    }

    void StoreMob(MobEntity mob)
    {
        // Takes the first empty slot, so a null left by RemoveMob is reused before the list grows.
        lock (mActiveMobs)
        {
            for(int i = 0; i < mActiveMobs.Count; i++)
            {
                if(mActiveMobs[i] == null)
                {
                    mActiveMobs[i] = mob;
                    return;
                }
            }
            // If we've not got an empty slot, create a new one
            mActiveMobs.Add(mob);
        }
    }

    public void RemoveMob(MobEntity mob)
    {
        for(int i = 0; i < mActiveMobs.Count; i++)
        {
            MobEntity storeMob = mActiveMobs[i];
            if(storeMob == mob)
            {
                // The slot is nulled rather than removed so the other mobs keep their indices and
                // incidentalIndex stays valid.
                mActiveMobs[i] = null;
                break;
            }
        }
    }

    public void RemoveClientMob(int id)
    {
        for(int i = 0; i < mActiveMobs.Count; i++)
        {
            MobEntity storeMob = mActiveMobs[i];

            if(storeMob == null)
                continue;
            
            // Unlike DestroyMob, this matches by server ID, passes false to the segment's
            // RemoveMob, and queues no deletion.
            if(storeMob.mnServerID == id)
            {
                mActiveMobs[i] = null;
                storeMob.mbActive = false;
                storeMob.mSegment.RemoveMob(storeMob, false);
                storeMob.DropGameObject();
                break;
            }
        }
    }

    public static void SpawnConsoleMob(string parameters)
    {
        // Split with no arguments splits on whitespace; the filtered parts give the type name in
        // the first entry.
        string[] split = parameters.Split();
        split = ConsoleHelper.Filter(split);
        if(split.Length == 0)
        {
            Console.LogTargetFunction(@"usage: spawnmob <type>", ConsoleMessageType.Log);
            string valid = "valid types: ";
            foreach(MobType lType in Enum.GetValues(typeof(MobType)))
            {
                valid += " " + lType;
            }
            Console.LogTargetFunction(valid, ConsoleMessageType.Log);
            return;
        }
        split[0] = split[0].ToLower();

        int count = 0;
        MobType mobType = MobType.TestMob;
        Array mobTypes = Enum.GetValues(typeof(MobType));
        foreach(MobType mt in mobTypes)
        {
            var tname = mt.ToString().ToLower();
            if(tname.Equals(split[0]))
            {
                mobType = mt;
                break;
            }
            // count reaches the number of enum values only when nothing matched; "wasp" matches
            // MobType.Wasp, but CreateMobInstance then returns null, so "Could not spawn" is
            // printed.
            count += 1;
        }
        if(count == mobTypes.Length)
        {
            Console.LogTargetFunction(@"Unknown mob type: " + split[0], ConsoleMessageType.Error);
            return;
        }

        // The mob appears at the local player's foot segment, position, block offset and facing.
        Segment segment = WorldScript.instance.localPlayerInstance.mFootSegment;
        long x = WorldScript.mLocalPlayer.mnWorldX;
        long y = WorldScript.mLocalPlayer.mnWorldY;
        long z = WorldScript.mLocalPlayer.mnWorldZ;
        Vector3 blockOffset = WorldScript.mLocalPlayer.mBlockOffset;
        Vector3 look = WorldScript.mLocalPlayer.mLook;
        MobEntity mob = instance.SpawnMob(mobType, segment, x, y, z, blockOffset, look);
        if(mob == null)
        {
            Console.LogTargetFunction(@"Could not spawn: " + mobType, ConsoleMessageType.Error);
        }
        else
        {
            Console.LogTargetFunction(@"spawned: " + mob.mType, ConsoleMessageType.Log);
        }
    }
}
