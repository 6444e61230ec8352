using System.IO;
using UnityEngine;
using System;

public class HiveEntity : MachineEntity
{
    private int mnCubicSize;
    private int mnBuilds;
    public static int HiveMindID = 0;
    public static System.Random mRand;

    bool Inactive = false;
    public bool mbMurdered = false;

    bool mbClientShouldDoAudio = false;

    long mnTargetX;
    long mnTargetY;
    long mnTargetZ;
    long mnTargetVectorX;
    long mnTargetVectorY;
    long mnTargetVectorZ;
    long mnSearchX;
    long mnSearchY;
    long mnSearchZ;
    int mnBuildRadius;
    int BuildSearchFails;
    int mnSearchSize = 8;
    int mnResourcesToBuildWith;
    float mrStateTimer;
    int lnSearch;
    Vector3 mSearchVec;
    bool mbDoTentacle;
    static AudioClip[] maMoans;
    static AudioClip[] maDeaths;
    bool mbLinkedToGO;
    /// <summary>
    /// -999 marks a timer that has never been armed. The first time the countdown goes below zero,
    /// it only picks a random delay of 90 to 270 and does not moan. The same check appears in both
    /// update paths.
    /// </summary>
    float mrTimeUntilNextMoan = -999;
    float mrSearchDelay;

    public enum eState
    {
        SearchingForConveyor,
        Sleeping
    }

    public eState meState = eState.Sleeping;

    public HiveEntity(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk)
        : base(eSegmentEntity.HiveEntity, SpawnableObjectEnum.HiveEntity, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mValue = lValue;

        // A hive with a nonzero value never runs its low-frequency logic and never asks for Unity
        // updates.
        if (lValue != 0)
            Inactive = true;
        else
            mbNeedsUnityUpdate = true;
        mnX = x;
        mnY = y;
        mnZ = z;


        if (!loadFromDisk)
        {
            // A new hive starts with 250 resources and a loaded one with 1. AddCube and AddItem
            // can raise either to at most 2500.
            this.mnResourcesToBuildWith += 250;
        }
        else
        {
            //if it's being loaded from disk, we've *probably* murdered a hivemind before, so lets give
            //it a sensible amount of new resources so its not utterly helpless right from the load.
            this.mnResourcesToBuildWith = 1;
        }

        if (mRand == null)
            mRand = new System.Random();

        // The static counter only ever goes up. It counts constructions, including loads from
        // disk, not hives that are alive now.
        HiveMindID++;
        Debug.LogWarning("HiveMind " + HiveMindID + " spawning on world difficulty " + DifficultySettings.MobDifficulty);


        SetNewState(eState.Sleeping);
        // SetNewState has just zeroed the timer. The random 0 to 1439 head start staggers hives
        // built together so they do not all wake at once. A later return to Sleeping gets no such
        // offset.
        mrStateTimer += mRand.Next(0, 60 * 24);
    }

    public void AddCube(ushort lCube, ushort lValue)
    {
        mnResourcesToBuildWith += 25;
        if (mnResourcesToBuildWith > 2500)
            mnResourcesToBuildWith = 2500;
    }

    public void AddItem(ItemBase lItem)
    {
        mnResourcesToBuildWith += 25;
        if (mnResourcesToBuildWith > 2500)
            mnResourcesToBuildWith = 2500;
    }

    void SetNewState(eState lState)
    {
        meState = lState;
        if (meState == eState.SearchingForConveyor)
        {
            mnSearchX = -mnSearchSize;
            mnSearchY = 0;
            mnSearchZ = -mnSearchSize;
        }

        mrStateTimer = 0;
    }

    public override void LowFrequencyUpdate()
    {
        if (Inactive)
            return;

        // The server counts the moan timer down here only while no GameObject is linked. Once
        // UnityUpdate has set mbLinkedToGO, that method owns the countdown, so the timer is never
        // decremented twice in one frame.
        if (!mbLinkedToGO)
            if (WorldScript.mbIsServer)
            {
                mrTimeUntilNextMoan += -LowFrequencyThread.mrPreviousUpdateTimeStep;
                if (mnResourcesToBuildWith > 0)
                {
                    if (mrTimeUntilNextMoan < 0)
                    {
                        if (mrTimeUntilNextMoan <= -999)
                        {
                            mrTimeUntilNextMoan = mRand.Next(90, 270);
                        }
                        else
                        {
                            // Setting this flag makes the next WriteNetworkUpdate tell clients to
                            // moan, even though this server has no GameObject to play audio on.
                            mbClientShouldDoAudio = true;
                           
                            mrTimeUntilNextMoan = mRand.Next(90, 270);
                        }
                    }
                }
            }

        if (!WorldScript.mbIsServer)
            return;

        if (mrSearchDelay > 0)
        {
            mrSearchDelay -= LowFrequencyThread.mrPreviousUpdateTimeStep;
            return;
        }

        mrStateTimer += LowFrequencyThread.mrPreviousUpdateTimeStep;

        if (mnResourcesToBuildWith > 0)
        {
            // Do Build Operation



            UpdatePlayerDistanceInfo();
            
            // In tentacle mode the number of attempts scales with stock. For example, 250
            // resources gives 250/2+1 = 126 attempts per update, and 1 resource still gives 1.
            // Before tentacle mode there are always 250 attempts.
            int lnBuildSpeed = (mnResourcesToBuildWith / 2) + 1;

            if (!mbDoTentacle)
                lnBuildSpeed = 250;

            for (int i = 0; i < lnBuildSpeed; i++)
            {
                // In tentacle mode a fresh random direction is drawn only every 10th attempt, so
                // ten tentacles in a row start along the same ray. In random mode this vector is
                // not read by the build.
                if ((i % 10 == 0) || (!mbDoTentacle))
                {
                    mSearchVec.x = (float)(mRand.NextDouble() - 0.5);
                    mSearchVec.y = (float)(mRand.NextDouble() - 0.5);
                    mSearchVec.z = (float)(mRand.NextDouble() - 0.5);

                    mSearchVec.Normalize();
                }
                AttemptBuild();
                // Stop once the stock is spent. The tentacle path subtracts one per block it
                // places.
                if (mnResourcesToBuildWith == 0)
                    break;
            }

        }

        // MobSpawnManager.MynockSpawnDebounce is shared by every hive. While it is above 1, the
        // conveyor search and the wake check are both skipped, but mrStateTimer keeps growing, so
        // a sleeping hive can wake on its first update after the debounce ends.
        if (MobSpawnManager.MynockSpawnDebounce > 1)
            return;

        else
            if (meState == eState.SearchingForConveyor)
        {
            UpdateSearchingForConveyor();
        }

        if (meState == eState.Sleeping)
        {
            // wake up

            float lDifficultyTimeModifier = 24*60*1;
            // Wake him up sooner on harder difficulties
            if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Easy)
            {
                lDifficultyTimeModifier = 24*60*2.5f;
            }

            if (DifficultySettings.MobDifficulty == DifficultySettings.eMobDifficulty.Hard)
            {
                lDifficultyTimeModifier = 24*60*.25f;
            }

            if (mrStateTimer > lDifficultyTimeModifier)
                SetNewState(eState.SearchingForConveyor);
        }
    }

    void UpdateSearchingForConveyor()
    {
        if (meState == eState.SearchingForConveyor)
        {
            

            //firstly, find a random segment

            lnSearch++;

            //pick a random conveyor
            ConveyorEntity lConveyor = null;
            // Only the entity list at index 30 of the segment is examined. Its entries must cast
            // to ConveyorEntity or the attempt ends.
            int lnSearchState = 30;

            // Each update tests just one random segment from the update list. Any failed check
            // simply returns, and the search continues next update.
            int lnRandom = mRand.Next(0, WorldScript.instance.mSegmentUpdater.updateList.Count);

            Segment lSegment = WorldScript.instance.mSegmentUpdater.updateList[lnRandom];

            if (lSegment == null)//this shouldn't ever happen, but lets be safe.
                return;

            if (lSegment.mbInitialGenerationComplete == false)
            {
                return;
            }

            if (lSegment.baseY - WorldScript.mDefaultOffset > -(24 * 4))
            {
                return;
            }

            // The segment's base corner must be within 256 of the hive on every axis, which makes
            // the search area a box, not a sphere.
            float lrMaxDist = 256f;

            if (lSegment.baseX - this.mnX< -lrMaxDist)
            {
                return;
            }

            if (lSegment.baseX - this.mnX > lrMaxDist)
            {
                return;
            }

            if (lSegment.baseY - this.mnY < -lrMaxDist)
            {
                return;
            }

            if (lSegment.baseY - this.mnY > lrMaxDist)
            {
                return;
            }

            if (lSegment.baseZ - this.mnZ < -lrMaxDist)
            {
                return;
            }

            if (lSegment.baseZ - this.mnZ > lrMaxDist)
            {
                return;
            }

            if (lSegment.mEntities != null)
            {
                if (lSegment.mEntities[lnSearchState] == null)
                {
                    return;
                }

                if (lSegment.mEntities[lnSearchState].Count > 0)
                {
                    int lnPickRandom = mRand.Next(0, lSegment.mEntities[lnSearchState].Count);

                    lConveyor = lSegment.mEntities[lnSearchState][lnPickRandom] as ConveyorEntity;

                    if (lConveyor == null)
                    {
                        return;
                    }

                    if (lConveyor.mrMynockCounter > 0)
                    {
                        return; // there's already enough mynocks in this group
                    }

                    if (lConveyor.mrMynockDebounce > 0)
                    {
                        return; // conveyor has been used too recently
                    }

                    // Only conveyors whose value is 0 or 0x000B are kept. Any other value clears
                    // the pick, so no mob spawns this update.
                    if (lConveyor.mValue == 0 || lConveyor.mValue == 0x000B)
                    {
                        // conveyor can not have powerup installed
                    }
                    else
                    {
                        lConveyor = null;
                    }
                    // OK, we found a random conveyor that looks viable
                }

            }


            if (lConveyor != null)
            {
                // Valid conveyor discovered, Lets spawn a mynock!

                lnSearch = 0;
                //we found something! retarget.


                CubeData lCube = lSegment.GetCubeData(lConveyor.mnX, lConveyor.mnY, lConveyor.mnZ);
                // The mob spawns one cube along the conveyor's up vector and faces the conveyor's
                // forward direction. The cast below assumes SpawnMob returned a HiveMob.
                MobEntity mob = MobManager.instance.SpawnMob(MobType.HiveConveyorMynock, lConveyor.mSegment,
                    lConveyor.mnX + (int) lConveyor.mUp.x, lConveyor.mnY + (int) lConveyor.mUp.y,
                    lConveyor.mnZ + (int) lConveyor.mUp.z, Vector3.zero, lConveyor.mForwards, lCube.meFlags);

                UpdatePlayerDistanceInfo();

                // The 30 is set whether or not the spawn succeeded, and it holds back every hive,
                // not just this one.
                MobSpawnManager.MynockSpawnDebounce = 30f;

                if (mob == null)
                {
                    Debug.LogWarning("Warning, failed to spawn Mynock!");
                }
                else
                {
                    ((HiveMob) mob).mUp = lConveyor.mUp;
                }

                // The hive goes back to sleep with its timer at zero, so the next wake takes the
                // full difficulty delay.
                SetNewState(eState.Sleeping);
            }
        }
    }

    void DoTentacleResin()
    {
        // A core X coordinate of 0 is treated here as "no core", so tentacles stop growing.
        if (CentralPowerHub.mnCPH_X == 0) //pwr rock is gone, don't bother doing anything.
        {
            return;
        }


        //get where we want to build toward
        //the plan is to move along the vector between us and the target
        //same as previous function, but this tends to create an even more desirable build pattern.
        //now with randomness added after the initial offset.

        bool lbResinWasAir = true;
        long placedX = mnX;
        long placedY = mnY;
        long placedZ = mnZ;

        Vector3 vectorToCPH = mSearchVec;
        Vector3 searchRay = vectorToCPH*2;
        Vector3 vectorToCore = new Vector3(CentralPowerHub.mnCPH_X - mnX, CentralPowerHub.mnCPH_Y - mnY,
            CentralPowerHub.mnCPH_Z - mnZ);

        // Each try walks up to 512 steps. The ray starts at twice the random unit direction, and
        // each step adds a unit vector nudged toward the core. Because vectorToCore is not
        // normalized, the pull grows with distance: with the core 1000 away, the blend moves the
        // direction by about 0.25 before it is renormalized.
        for (int i = 0; i < 512; i++)
        {
            //proceed away
            //overall, this should end up being guided strongly toward the target
            //but occasionally diverted due to obstructions that force it to reverse course slightly...

            //probably.

            placedX = this.mnX + (long) Math.Round(searchRay.x, MidpointRounding.AwayFromZero);
            placedY = this.mnY + (long) Math.Round(searchRay.y, MidpointRounding.AwayFromZero);
            placedZ = this.mnZ + (long) Math.Round(searchRay.z, MidpointRounding.AwayFromZero);


            // Steps 0 to 2 place the alternate block value, which hollows the area next to the
            // hive. Resin is placed from step 3 onward.
            if (i == 3)
            {
                lbResinWasAir = false;
            }

            bool lbDontTryToPlace = false;
            // A cube that already holds the wanted block returns false with lbDontTryToPlace
            // false, so the walk passes through existing resin. Any other failure ends this
            // tentacle.
            bool lbSucceeded =
                AttemptResinSpawnAt(placedX, placedY, placedZ, out lbDontTryToPlace, lbResinWasAir);

            if (lbSucceeded)
            {
                //someone go call the scientists, we just built something

                BuildSearchFails = 0;

                ///update our vars

                int lnBuildRadiusThisTime = (int) searchRay.magnitude;

                if (lnBuildRadiusThisTime > this.mnBuildRadius)
                {
                    this.mnBuildRadius = lnBuildRadiusThisTime;
                }

                ///work out if we need to update the cubic size

                int lnCubicSizeThisTime = this.mnBuildRadius * this.mnBuildRadius * this.mnBuildRadius;

                if (mnCubicSize < lnCubicSizeThisTime)
                {
                    this.mnCubicSize = lnCubicSizeThisTime;
                }

                this.mnResourcesToBuildWith -= 1;
                this.mnBuilds++;

                break; //we can stop looking! woo!
            }
            else
            {
                //OK: any give up trigger means we stop here.
                if (lbDontTryToPlace)
                    return;


                //if we're here, give up on searching.

            }

            //if we got here... we're still searching.
            //OK, so now, we need to move toward the target.

            vectorToCPH += (vectorToCore - vectorToCPH) * 0.00025f;
            vectorToCPH.Normalize();
            searchRay += vectorToCPH;
        }
    }

    void AttemptBuild()
    {
        if (mnResourcesToBuildWith > 0)
        {
            // Tentacle Build
            if (mbDoTentacle)
            {
                DoTentacleResin();
                return;
            }

            // Randomized Build
            else if (DoResinSpawn())
            {
                // In random mode a success resets the radius to 1, and more than 32 failures in a
                // row grow it by 1. Reaching 7 switches the hive to tentacle mode for good.
                BuildSearchFails = 0;
                mnBuildRadius = 1;
                mnBuilds++;
            }
            else
            {
                BuildSearchFails++;
                if (BuildSearchFails > 32)
                {
                    BuildSearchFails = 0;
                    mnBuildRadius += 1;
                }
            }
        }

        // Update the controller with how big he is.

        int lnCubicSizeThisTime = mnBuildRadius * mnBuildRadius * mnBuildRadius;

        if (mnCubicSize < lnCubicSizeThisTime)
        {
            mnCubicSize = lnCubicSizeThisTime;
        }

        // do TentacleResin behavior
        if (mbDoTentacle == false && mnBuildRadius >= 7)
        {
            mbDoTentacle = true;
        }
    }

    bool AttemptResinSpawnAt(long lX, long lY, long lZ, out bool lbGiveUp, bool lbAir)
    {

        //All this planning around the build, now we actually build the resin.
        ushort lnResinToSpawn = 0x238;
        if (lbAir == true)
            lnResinToSpawn = 0x0001;
	
        //first off, we want to work out if this position is out of range, and give up if it is.
	
        lbGiveUp = true;
	
        ushort lnCurrentLocationCube = GetCubeType(lX,lY,lZ);
        // GetCubeType returns 0 for a segment that is unloaded, ungenerated or destroyed, so 0 is
        // never treated as a real cube here.
        if (lnCurrentLocationCube == eCubeTypes.NULL)     //we are out of frustrum...
        {
            return false; //bail out.
        }

        if (lnCurrentLocationCube == lnResinToSpawn)
        {
            lbGiveUp = false;
            return false;
        }

        bool lbCollision = false;
        // Cubes that have an entity or an object, and the three listed types, are never
        // overwritten.
        if (TerrainData.hasEntity(lnCurrentLocationCube))
        {
            lbCollision = true;
        }

        if (TerrainData.hasObject(lnCurrentLocationCube))
        {
            lbCollision = true;
        }

        if (lnCurrentLocationCube == eCubeTypes.ReinforcedCobble)
        {
            lbCollision = true;
        }

        if (lnCurrentLocationCube == eCubeTypes.ReinforcedWood)
        {
            lbCollision = true;
        }

        if (lnCurrentLocationCube == eCubeTypes.ReinforcedRock)
        {
            lbCollision = true;
        }


        if (lbCollision)
        {
            return false;
        }

	
	
	
        // The segment is fetched again because BuildFromEntity needs it. This repeats the checks
        // GetCubeType already passed.
        Segment lSegment = null;
	
        if (this.mFrustrum != null)
        {
            //also make sure we can actually *write* at this location
		
            //there's probably a much better way to do this.
            lSegment = AttemptGetSegment(lX, lY, lZ);

            if (lSegment == null)
            {
                //we haven't loaded the segment that contains this cube yet.
                return false;
            }
		
        }
        else
        {
            lSegment = WorldScript.instance.GetSegment(lX,lY,lZ);
		
            if (lSegment == null)
                return false; //this segment isn't loaded LUL
		
            if (lSegment.mbInitialGenerationComplete == false)
            {
                return false;
            }

            if (lSegment.mbDestroyed)
            {
                //don't modify destroyed segments.
                return false;
            }
        }

        //finally, actually build the blocks.
        WorldScript.instance.BuildFromEntity(lSegment, lX, lY, lZ, lnResinToSpawn, 0);   
	
	
        return true;
    }
	
	
    bool DoResinSpawn()
    {
        //first, pick out our random target.
        //we'll check the cube type in here so we know if we're not interested in a particular target.
        //so, we'll take input, then output what we want built, and do it.
	
        //given mnSearch[xyz] and mnBuildRadius, this function should produce a greater likelihood to build
        //at the extreme edges of the build radius.
        int lnResinToSpawn = 0x238;


        Vector3 SearchVec_random = new Vector3(
            (float)(mRand.NextDouble() * 2) - 1f,
            (float)(mRand.NextDouble() * 2) - 1f,
            (float)(mRand.NextDouble() * 2) - 1f);

        SearchVec_random.Normalize();

        float lfBuildRadius = mnBuildRadius;


        SearchVec_random *= lfBuildRadius;

        mnSearchX = (long) Math.Round(SearchVec_random.x, MidpointRounding.AwayFromZero);
        mnSearchY = (long) Math.Round(SearchVec_random.y, MidpointRounding.AwayFromZero);
        mnSearchZ = (long) Math.Round(SearchVec_random.z, MidpointRounding.AwayFromZero);


        // Any target within 2 cubes of the hive on all three axes gets the alternate value instead
        // of resin, which keeps a shell around the hive's core.
        if (mnSearchX > -3 && mnSearchX < 3 && mnSearchY > -3 && mnSearchY < 3 && mnSearchZ > -3 && mnSearchZ < 3)
        {
            lnResinToSpawn = 0x0001;
        }

        //Let's make sure the position we want to use is actually valid
	
        ushort lnCurrentLocationCube = GetCubeType(mnX + mnSearchX, mnY + mnSearchY, mnZ + mnSearchZ);
        if (lnCurrentLocationCube == eCubeTypes.NULL) //we are out of frustrum...
        {
            return false; //bail out.
        }
	
        // A target that already holds the wanted block counts as a failure, which feeds
        // BuildSearchFails and, after enough of them, radius growth.
        if (lnCurrentLocationCube == lnResinToSpawn)
        {
            return false;
        }

        bool lbCollision = false;
        if (TerrainData.hasEntity(lnCurrentLocationCube))
        {
            lbCollision = true;
        }

        if (TerrainData.hasObject(lnCurrentLocationCube))
        {
            lbCollision = true;
        }

        if (lnCurrentLocationCube == eCubeTypes.ReinforcedCobble)
        {
            lbCollision = true;
        }

        if (lnCurrentLocationCube == eCubeTypes.ReinforcedWood)
        {
            lbCollision = true;
        }

        if (lnCurrentLocationCube == eCubeTypes.ReinforcedRock)
        {
            lbCollision = true;
        }


        if (lbCollision)
        {
            return false;
        }
	
        //remember to test the desired location... else we could try to build on off-map stuff.

        Segment lSegment = null;

        if (this.mFrustrum != null)
        {
            //also make sure we can actually *write* at this location
		
            //there's probably a much better way to do this.
            lSegment = AttemptGetSegment(mnX + mnSearchX, mnY + mnSearchY, mnZ + mnSearchZ);

            if (lSegment == null)
            {
                //we haven't loaded the segment that contains this cube yet.
                return false;
            }
		
        }
        else
        {
            lSegment = WorldScript.instance.GetSegment(mnX + mnSearchX, mnY + mnSearchY, mnZ + mnSearchZ);
		
            if (lSegment == null)
                return false; //this segment isn't loaded LUL
		
            if (lSegment.mbInitialGenerationComplete == false)
            {
                return false;
            }

            if (lSegment.mbDestroyed)
            {
                //don't modify destroyed segments.
                return false;
            }
        }
	
        //finally, actually build the blocks.
        WorldScript.instance.BuildFromEntity(lSegment, mnX + mnSearchX, mnY + mnSearchY, mnZ + mnSearchZ,
            (ushort) lnResinToSpawn, 0);
	
	
        return true;
    }

    void PlayAudio(AudioClip lClip)
    {
        // This assumes the first GameObject has a child named "Audio" that carries an AudioSource.
        AudioSource asrc = mWrapper.mGameObjectList[0].transform.Search("Audio").GetComponent<AudioSource>();
        asrc.pitch = UnityEngine.Random.Range(0.25f, 0.75f);
        asrc.PlayOneShot(lClip, 0.5f);
    }

    public override void DropGameObject()
    {
        mbLinkedToGO = false;
        base.DropGameObject();
    }

    public override void UnityUpdate()
    {
        if (!mbLinkedToGO)
        {
            mbLinkedToGO = true;
        }


        if (maMoans == null)
        {
            // Clips are loaded lazily into shared static arrays, one slot per file, the first time
            // each slot is picked.
            maMoans = new AudioClip[10];
            maDeaths = new AudioClip[10];
        }

        mrTimeUntilNextMoan -= Time.deltaTime;

        // Clients usually hold no resources, so they moan only once the server's flag has arrived
        // through ReadNetworkUpdate.
        if (mnResourcesToBuildWith > 0 || mbClientShouldDoAudio)
        {
            if (mrTimeUntilNextMoan < 0)
            {
                if (mrTimeUntilNextMoan <= -999)
                {
                    mrTimeUntilNextMoan = UnityEngine.Random.Range(90, 270);
                }
                else
                {
                    // nobody moaned lately
                    if (mWrapper == null)
                        return; // :(
                    if (!mWrapper.mbHasGameObject)
                        return;

                    int lnClip = UnityEngine.Random.Range(0, 10);

                    if (maMoans[lnClip] == null)
                    {
                        string lsClipName = "Audio/HiveMind/Monster_Big" + (lnClip + 1).ToString();


                        maMoans[lnClip] = Resources.Load(lsClipName) as AudioClip;

                        if (maMoans[lnClip] == null)
                        {
                            Debug.LogError("Error, failed to load in " + lsClipName);
                        }
                    }

                    // The host sets the flag and forces a network update so clients hear the same
                    // moan. A client clears the flag after playing, so one message gives one moan.
                    if (NetworkManager.mbHostingServer) // only let the server tell the clients
                    {
                        mbClientShouldDoAudio = true;
                        RequestImmediateNetworkUpdate();
                        ServerConsole.DoServerString("Server : HiveMind has queued up client audio!");
                    }
                    else
                    {
                        mbClientShouldDoAudio = false;
                    }

                    PlayAudio(maMoans[lnClip]);

                    mrTimeUntilNextMoan = UnityEngine.Random.Range(90, 270);
                }
            }
        }



        // mnSearch holds the last random-mode target, or the conveyor search start after
        // SetNewState, so the debug particles show that position.
        Vector3 lPosition = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mnX + mnSearchX,
            mnY + mnSearchY,
            mnZ + mnSearchZ);

        if (mDistanceToPlayer < 128)
        {
            //move the debug particles to match our target
            //we can use it to debug oversized stats.

            if (SurvivalParticleManager.instance == null)
                return;
            if (SurvivalParticleManager.instance.DebugParticles == null)
                return;

            SurvivalParticleManager.instance.DebugParticles.transform.position = lPosition;
            SurvivalParticleManager.instance.DebugParticles.Emit(1);
        }
    }


    ushort GetCubeType(long checkX, long checkY, long checkZ)
    {
        //pick up the segment
        Segment lSegment = null;

        if (this.mFrustrum != null)
        {
            lSegment = AttemptGetSegment(checkX, checkY, checkZ);


            if (lSegment == null)
            {
                //we haven't loaded the segment that contains this cube yet.
                return (ushort) 0;
            }
        }
        else
        {
            lSegment = WorldScript.instance.GetSegment(checkX, checkY, checkZ);

            if (lSegment == null)
                return (ushort) 0; //this segment isn't loaded yet

            if (lSegment.mbInitialGenerationComplete == false)
            {
                return (ushort) 0;
            }

            if (lSegment.mbDestroyed == true)
                return (ushort) 0; //this segment has been destroyed and will be respawned somehow, so skip it
        }

        ushort cube = lSegment.GetCube(checkX, checkY, checkZ);



        return cube;
    }

    public override bool ShouldNetworkUpdate()
    {
        return true;
    }

    /// <summary>
    /// The flag is read in the same order WriteNetworkUpdate writes it, one bool. A true value is
    /// queued as a moan, not as death audio.
    /// </summary>
    public override void ReadNetworkUpdate(BinaryReader reader)
    {
        bool lbPlayDeath = reader.ReadBoolean();

        if (lbPlayDeath)
        {
            mbClientShouldDoAudio = true;
        }
    }

    public override void WriteNetworkUpdate(BinaryWriter writer)
    {
        // The flag is cleared once it has been written, so each moan is sent only once.
        writer.Write(mbClientShouldDoAudio);
        mbClientShouldDoAudio = false;
    }

    public override void OnDelete()
    {
        int lnScore = 123;


        // With zero builds, mnBuilds/5 is always 0, so the score is spare resources plus the
        // square root of the cubic size. Example: 250 resources and size 0 give 250.
        if (mnBuilds == 0) // far too early!
        {
            lnScore = (mnBuilds / 5) + mnResourcesToBuildWith + ((int) Mathf.Sqrt(mnCubicSize));
        }
        else
        {
            // Example: 10 spare resources and a cubic size of 343 give 10 + 686 = 696.
            lnScore = mnResourcesToBuildWith + (mnCubicSize * 2);
        }



        AudioHUDManager.mbHiveMindDeath = true;

        Debug.LogWarning("HiveEntity got kill score of " + lnScore + " due to " + mnBuilds + " builds, " +
                         mnResourcesToBuildWith + " spare resources and a calculated cubic size of " + mnCubicSize);

        if (WorldScript.mbIsServer)
        {
            // Server drops the loot and counts
            // number of player bonus

            int lnPlayerBonus = 0;
            if (NetworkManager.instance != null && NetworkManager.instance.mServerThread != null)
                lnPlayerBonus = NetworkManager.instance.mServerThread.GetNumPlayers();

            // The bonus applies only with two or more players. Example: 3 players add 3000.
            if (lnPlayerBonus > 1)
            {
                int lnBonusScore = lnPlayerBonus * 1000;
                lnScore += lnBonusScore;
                ServerConsole.SendGlobalMessage("Hivemind killed! Score was " + lnScore + "(Player Bonus was " +
                                                lnBonusScore + ")");
            }
            else
                ServerConsole.SendGlobalMessage("Hivemind killed! Score was " + lnScore);

            // The loop runs at least once, even at a score of 0. Example: a score of 400 drops
            // 4006 twice (400, then 235) to reach 70, then fourteen trash drops of 5 each.
            do
            {
                if (lnScore > 125000)
                {
                    DropLoot(4011);
                    lnScore -= 15000;
                }
                else if (lnScore > 55000)
                {
                    DropLoot(4010);
                    lnScore -= 1550;
                }
                else if (lnScore > 7250)
                {
                    DropLoot(4008);
                    lnScore -= 512;
                }
                else if (lnScore > 165)
                {
                    DropLoot(4006);
                    lnScore -= 165;
                }
                else
                {
                    // Just for completeness sake, drop random trash loot
                    int lnDrop = 4000 + mRand.Next(0, 5)*2; // only even numbers (4000-4008)
                    DropLoot(lnDrop);
                    lnScore -= 5;
                }
            } while (lnScore > 0);


            // This single drop happens on every server-side death, whatever the score.
            DropLoot(4015); // always dropped
        }


        base.OnDelete();

        // The flag is set only after base.OnDelete has run.
        mbMurdered = true;
    }

    private void DropLoot(int lnWhich)
    {
        ItemBase lItem = ItemManager.SpawnItem(lnWhich);
        if (lItem == null)
        {
            Debug.LogError("Error, HiveMind incorectly tried to spawn item ID " + lnWhich);
        }
        else
        {
            DroppedItemData data_from_drop = ItemManager.instance.DropItem(lItem, mnX, mnY, mnZ, Vector3.zero);
            // Each drop flies out with a random sideways speed of up to 2.5 in either direction
            // and an upward speed of 0 to 5, so stacked drops spread apart.
            data_from_drop.mVelocity.x = ((float) mRand.NextDouble() - 0.5f)*5.0f;
            data_from_drop.mVelocity.y = ((float) mRand.NextDouble())*5.0f;
            data_from_drop.mVelocity.z = ((float) mRand.NextDouble() - 0.5f)*5.0f;
            data_from_drop.mrLifeRemaining = 3600.0f; // 1 hour
        }
    }

    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        HolobaseEntityCreationParameters parameters = new HolobaseEntityCreationParameters(this);
        HolobaseVisualisationParameters visualisation = parameters.AddVisualisation(holobase.mPreviewCube);
        visualisation.Color = Color.magenta;
        Debug.Log("HB found HiveEntity!");
        return holobase.CreateHolobaseEntity(parameters);
    }
}
