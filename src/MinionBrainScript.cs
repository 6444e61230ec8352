using UnityEngine;
/// <summary>
/// A plain-class state machine with three layers: goal, then job, then task. The owner must call
/// Update with the body position and step every frame.
/// </summary>
public class MinionBrainScript {
    //A list of the important non-nullable things, because there's a lot of them!
    //The goal I have been given
    public eGoal meGoal;
    //My localised simple goal
    public eJob meJob;
    //The specific actions I can perform
    public eTask meTask;
    //how much power I have left
    public MinionPowerScript mPower;

    public bool mbBusy;

    //how long I've been doing this particular thing.
    float mrTaskTimer;
    //The cube I'm currently in.
    int mnWorldX, mnWorldY, mnWorldZ;
    //how fast can I move
    public float mrSpeed;
    int mnOrderData;



    public float mrDistanceUntilNextSquare;
 
    //These have to do with what build order I have been given.
    public float mrBuildTimer;
    public Vector3 mVecToTarg;
    public Vector3 mVecToNextSquare;
    public Vector3 mNextTarget;
    public Vector3 mFinalTarg;
    public Vector3 mPos;

    public MinionBrainScript(MinionPowerScript lPower)
    {
        mPower = lPower;
    }

    /// <summary>
    /// Resets job and task, then derives a fresh job from the goal. Goals without a case (eMine,
    /// eDestroy and others) leave the job eUnknown, and UpdateTask later turns that into
    /// eGetOrders.
    /// </summary>
    void SetNewGoal(eGoal lGoal)
    {
        meGoal = lGoal;
        meJob = eJob.eUnknown;
        meTask = eTask.eIllegal;
        StartJobFromGoal();
    }
    void StartJobFromGoal()
    {
        switch (this.meGoal)
        {
            case eGoal.eBuild:
                    SetNewJob(eJob.eBuild);
                break;
            case eGoal.eAwaitingOrders:
                SetNewJob(eJob.eAwaitingOrders);
                break;
            case eGoal.eGetOrders:
                SetNewJob(eJob.eGetOrders);
                break;
        }
        // SetNewJob sets the task to eUnknown, so this logs an error only when no case matched.
        if (meTask != eTask.eUnknown)
        {
            Debug.LogError("Got new Goal, but unable to determine Job from it");
        }
        mbBusy = true;
    }
    void SetNewJob(eJob lJob)
    {
        this.meJob = lJob;
        meTask = eTask.eUnknown;
        mrSpeed = 1f;
    }

    public void Update(Vector3 lBodyPos, float lrStep)
    {
        mPos = lBodyPos;
        
        int lnX = (int)mPos.x;
        int lnY = (int)mPos.y;
        int lnZ = (int)mPos.z;
        if (lnX != mnWorldX || lnY != mnWorldY || lnZ != mnWorldZ)
        {
            ArrivedInNewCube();
        }
        UpdateTask(lrStep);
    }
    void UpdateTask(float lrStep)
    {
        mrTaskTimer += lrStep;
        if (meJob == eJob.eUnknown)
            SetNewJob(MinionBrainScript.eJob.eGetOrders);
        // Each task either does work or hands off to GetNewTask. The flow runs CalculatingRoute,
        // then GetNextBlockInRoute, then MovingToNextBlock in a loop until Arrived.
        switch (meTask)
        {
            case eTask.eUnknown:
                GetNewTask();
                break;
            case eTask.eCalculatingRoute:
                GetTargetPosition();
                GetNewTask();
                break;
            case eTask.eGetNextBlockInRoute:
                GetNextSquare();
                break;
            case eTask.eMovingToNextBlock:
                MoveToNextSquare(lrStep);
                break;
            case eTask.eArrived:
                GetNewTask();
                break;
            case eTask.eMining:
                Debug.LogError("I don't know how to mine!");
                break;
            case eTask.eBuilding:
                DoBuild();
                break;
            case eTask.eIdling:
            case eTask.eAwaitingOrders:
                //This doesn't look for more orders, because that's controlled by the parent mob manager
                Vector3 lDirection = mFinalTarg - mPos;
                lDirection.Normalize();
                mPos += lDirection * lrStep;
                break;
        }
    }
    void MoveToNextSquare(float lrStep)
    {
        mPos += mVecToNextSquare * lrStep * mrSpeed;
        mrDistanceUntilNextSquare -= lrStep * mrSpeed;
        // A distance budget, not a position test, ends the move. Overshoot is allowed, and the
        // next search starts from the rounded mNextTarget.
        if (mrDistanceUntilNextSquare <= 0f)
        {
            meTask = eTask.eGetNextBlockInRoute;
        }
    }
    void DoBuild()
    {
        // Building is just a 5 s wait. The minion then returns to a random point within -10..9 of
        // the throne, 4 units up.
        if (mrTaskTimer > 5f)
        {
            WorldFrustrum lFrustrum = WorldScript.instance.mPlayerFrustrum;
            if (lFrustrum == null)
            {//this shouldn't happen, but is, on slow machines
                throw new AssertException("Don't spawn when there's no world yet!");
            }
            

            SetNewGoal(MinionBrainScript.eGoal.eGetOrders);
            mrSpeed = 1f;
            mFinalTarg = OldMobManagerScript.instance.mThronePos;
            mFinalTarg.x += UnityEngine.Random.Range(-10, 10);
            mFinalTarg.z += UnityEngine.Random.Range(-10, 10);
            mFinalTarg.y += 4f;  
            mrTaskTimer = 0f;
            
        }
    }

    void GetNextSquare()
    {
        if (meTask != eTask.eGetNextBlockInRoute)
        {
            Debug.LogError("Mob shouldn't be asking for next square");
        }
        Vector3 lSquare;
        float lrMinDist = 9999999f;
        Vector3 lTempDest = mPos;
        float lrStartY = mPos.y;
        Vector3 lCurrent = mNextTarget;
        lCurrent.x = (int)lCurrent.x;
        lCurrent.y = (int)lCurrent.y;
        lCurrent.z = (int)lCurrent.z;
        // Candidates are the 26 neighbours minus the centre and minus any with both lnX and lnY
        // nonzero.
        for (int lnX = -1; lnX <= 1; lnX++)
        {
            for (int lnY = -1; lnY <= 1; lnY++)
            {
                for (int lnZ = -1; lnZ <= 1; lnZ++)
                {
                    if (lnX == 0 && lnZ == 0 && lnY == 0)
                        continue;
                    if (lnX != 0 && lnY != 0)
                        continue;
                    // lnZ goes into y and lnY into z, so the skip rule above blocks x-z diagonals,
                    // not x-y ones.
                    lSquare = lCurrent + new Vector3(lnX, lnZ, lnY);
                    lSquare += new Vector3(0.5f, 0f, 0.5f);
                    WorldFrustrum lFrustrum = WorldScript.instance.mPlayerFrustrum;
                    if (lFrustrum == null)
                    {
                        return;
                    }
                    if (WorldScript.instance.IsVoxelPassable( lFrustrum, lSquare))
                    {
                        //mobbot squares are 0.5f to the right of normal
                        Vector3 lDistVec = lSquare - mFinalTarg;
                        float lrDes = lDistVec.sqrMagnitude;
                        if (lrDes < lrMinDist)
                        {
                            lrMinDist = lrDes;
                            lTempDest = lSquare;
                        }
                    }
                    else
                    {//if it's not passable, say that we have reached the object or something
                        // A blocked neighbour lifts mPos by one, at most once per call, and makes the
                        // current position the fallback.
                        mPos.y = lrStartY + 1f;
                        lTempDest = mPos;
                    }
                }
            }
        }
        if (Input.GetKey(KeyCode.Q))
            return;

        // Squared distance under 2.75 means about 1.66 units from the target.
        if (lrMinDist < 2.75f)//3 is to stop them wiggling back and forth if the target is directly next to them
        {
            meTask = eTask.eArrived;
            Debug.Log("Minion has arrived within 3 metres of his destination");
        }
        else
        {
            meTask = eTask.eMovingToNextBlock;
        }
        
        mNextTarget = lTempDest;
        // A zero destination is treated as invalid, and the search retries next frame.
        if (lTempDest == Vector3.zero)
        {
            Debug.Log("Mob can't move to 0,0,0 - that's retarded:" + meJob + ":" + meGoal + ":" + meTask);
            meTask = eTask.eGetNextBlockInRoute;
        }
        else
        {
            mVecToNextSquare = mNextTarget - mPos;
            mrDistanceUntilNextSquare = mVecToNextSquare.magnitude;
            // Stores length before normalising, so mrDistanceUntilNextSquare pairs with a unit
            // direction.
            mVecToNextSquare.Normalize();
        }
    }
    void GetTargetPosition()
    {
        // A return point that DoBuild has set is kept; a new minion heads for the throne itself.
        if (meJob == eJob.eGetOrders && mFinalTarg == Vector3.zero)
        {
            mFinalTarg = OldMobManagerScript.instance.mThronePos;
        }
    }
    void GetNewTask()
    {
        switch (meJob)
        {
            case eJob.eBuild:
                    if (meTask == eTask.eIdling || meTask == eTask.eUnknown)
                    {//then I just started my new job
                        meTask = eTask.eCalculatingRoute;
                    }
                    else if (meTask == eTask.eCalculatingRoute)
                    {//then I get the next square in the route
                        meTask = eTask.eGetNextBlockInRoute;
                    }
                    else if (meTask == eTask.eArrived)
                    {//the order was to build something, so start building it here
                        meTask = eTask.eBuilding;
                    }
                    else
                    {
                        Debug.Log("Minion was " + meJob + " but wanted a new task when having a previous task of " + meTask + "!");
                    }
                break;
            case eJob.eGetOrders:
                if (meTask == eTask.eUnknown)
                {//then I just started my new job
                    meTask = eTask.eCalculatingRoute;
                }
                else if (meTask == eTask.eIdling)
                {//then I'm new
                    meTask = eTask.eCalculatingRoute;
                }
                else if (meTask == eTask.eCalculatingRoute)
                {//then I get the next square in the route
                    meTask = eTask.eGetNextBlockInRoute;
                    if (mFinalTarg == Vector3.zero)
                    {//crazy!
                        Debug.LogError("Mob can't move to 0,0,0 - that's retarded");
                        
                    }
                }
                else if (meTask == eTask.eArrived)
                {//So go idle!
                    SetNewGoal(eGoal.eAwaitingOrders);
                    LookForNearbyLandingPosition();
                }

                break;
            case eJob.eAwaitingOrders:
                    meTask = eTask.eAwaitingOrders;
                break;
        }
        mbBusy = true;
        mrTaskTimer = 0f;
    }

    void ArrivedInNewCube()
    {
        mnWorldX = (int)mPos.x;
        mnWorldY = (int)mPos.y;
        mnWorldZ = (int)mPos.z;
    }
    void LookForNearbyLandingPosition()
    {
        Vector3 lUnityLocation = mPos;
        lUnityLocation.x += UnityEngine.Random.Range(-5, 5);
        lUnityLocation.z += UnityEngine.Random.Range(-5, 5);
        // Scans up to 31 cubes downward from a point jittered by -5..4 for a passable cell over a
        // solid one. If none is found, it lands where it is.
        for (int i = 1; i < 32; i++)
        {
            Vector3 lUnder = lUnityLocation - new Vector3(0, i -1, 0);
            Vector3 lFoot = lUnityLocation - new Vector3(0, i, 0);//i start at 1 here
            WorldFrustrum lFrustrum = WorldScript.instance.mPlayerFrustrum;
            if (lFrustrum == null)
            {//this shouldn't happen, but is, on slow machines
                throw new AssertException("Don't spawn when there's no world yet!");
            }
            if (WorldScript.instance.IsVoxelPassable( lFrustrum, lUnder) &&
                !WorldScript.instance.IsVoxelPassable( lFrustrum, lFoot))
            {
                mFinalTarg = lUnder;
                return;
            }
        }
        mFinalTarg = mPos;
    }
    /// <summary>
    /// mVecToTarg points from the target toward the minion, the reverse of the travel direction.
    /// </summary>
    public void SetTarget(ref Vector3 lTarg)
    {
        mFinalTarg = lTarg;
        mVecToTarg = mPos - mFinalTarg;
        mVecToTarg.Normalize();
    }

    /// <summary>
    /// Speed 3 is set after SetNewGoal, whose SetNewJob resets mrSpeed to 1.
    /// </summary>
    public void Build(ref Vector3 lTarg, byte lOrderData)
    {
        SetTarget(ref lTarg);
        mnOrderData = lOrderData;
        mnOrderData++;
        mnOrderData--;
        mrBuildTimer = 0f;

 
        SetNewGoal(eGoal.eBuild);
        mrSpeed = 3f;//do it quicker
    }

    public enum eGoal
    {
        eGetOrders,
        eAwaitingOrders,
        eMine,
        eBuild,
        eDestroy,
        eCraft,
        eExplode,
        ePlayerHelper,
    }
    public enum eJob
    {
        eUnknown,
        eIdling,
        eMine,
        eBuild,
        eGetOrders,
        eAwaitingOrders,
        eNeedRecharge,
        eRecharging,

    }
    public enum eTask
    {
        eIllegal,
        eUnknown,
        eCalculatingRoute,
        eMovingToNextBlock,
        eGetNextBlockInRoute,
        eIdling,
        eMining,
        eBuilding,
        eArrived,
        eTaskFinished,
        eAwaitingOrders,
    }
}
