/*
 * Runs a powered machine that scans nearby cubes for two storage hoppers and drives a robot
 * between them, moving ore from one to the other. LowFrequencyUpdate runs the controller: while
 * searching it steps a shell scan mnSearchCount times per tick, and once both ends are known it
 * gives the robot tasks and picks its next grid square with GetBestAISquare. UnityUpdate binds
 * scene objects, refreshes lights and text, then calls UpdateAI to move the robot and do the
 * pick-up or drop-off. Both loops share the path flags and hopper coordinates, where long.MinValue
 * in an X coordinate means no hopper.
 */
using System.IO;
using UnityEngine;



public class AIMover : MachineEntity, PowerConsumerInterface
{
	/// <summary>
	/// Stored power, clamped to mrMaxPower on each LowFrequencyUpdate; DeliverPower is the only
	/// method here that raises it.
	/// </summary>
	public float mrCurrentPower;
	/// <summary>
	/// This and mrSparePowerCapacity are both set to mrMaxPower minus mrCurrentPower in
	/// LowFrequencyUpdate, so they hold the same value right after each tick.
	/// </summary>
	public float mrRemainingCapacity;
	public float mrSparePowerCapacity;
    /// <summary>
    /// Fraction of full charge, e.g. 16 stored of 32 gives 0.5.
    /// </summary>
    public float mrNormalisedPower;

    /// <summary>
    /// Frame counter for UnityUpdate; its remainder mod 30 times the blinking lights and its
    /// remainder mod 60 times the text refresh.
    /// </summary>
    private int mnUnityUpdates;

	private float mrMaxPower = 32.0f;

	/// <summary>
	/// Scan steps run per LowFrequencyUpdate while searching; values above 512 are cut back to 512
	/// after the loop.
	/// </summary>
	public int mnSearchCount = 64;


    /// <summary>
    /// Controller cycle: search FROM, then TO, then wait for the robot; it drops back to a search
    /// when a task clears either hopper.
    /// </summary>
    private eControllerState meControllerState = eControllerState.eSearchingForHopperToTakeFrom;

    /// <summary>
    /// World position of the machine's game object, read once when binding; the robot heads back
    /// here while a search runs.
    /// </summary>
    private Vector3 mUnityPos;

    /// <summary>
    /// Robot position, refreshed whenever UpdateAI moves it; LowFrequencyUpdate measures distance
    /// to the target from it, and new paths start from it.
    /// </summary>
    private Vector3 mAIPos;

    /// <summary>
    /// Centre of the grid square the robot is steering to; GetBestAISquare also uses it as the
    /// origin when choosing the next one.
    /// </summary>
    private Vector3 mAINextSquare;

    /// <summary>
    /// Final destination: a hopper's Unity coordinates or mUnityPos.
    /// </summary>
    private Vector3 mAITargetPos;


    /// <summary>
    /// Robot task states; eWaitingOrders is the hand-off point where LowFrequencyUpdate chooses the
    /// next task.
    /// </summary>
    enum eAIState
    {
        eWaitingOrders,
        eGoingToCollect,
        eGoingtoDropOff,
        eReturnToBase
    }
    private eAIState meAIState;

    enum eControllerState
    {
        eSearchingForHopperToTakeFrom,
        eSearchingForHopperToTakeTo,
        eWaitingForAIToFinishTask
    }

    /// <summary>
    /// True while the robot has a target; UpdateAI does nothing while it is false, and
    /// LowFrequencyUpdate sets a new target when a task state finds it false.
    /// </summary>
    private bool mbAIPathReady;
    /// <summary>
    /// Seconds spent in the current robot state, reset by SetAIState; forward movement waits until
    /// it passes 3.
    /// </summary>
    private float mrAIStateTimer;

    /// <summary>
    /// Seconds spent waiting at a hopper that is empty or full, shared by pick-up and drop-off and
    /// reset on success or after 90 seconds.
    /// </summary>
    private float mrAIWaitTimer;

    /// <summary>
    /// Cube type the robot carries; 0 means an empty hand and decides whether the next task is
    /// collect or drop off.
    /// </summary>
    ushort meHeldItemType;
    ushort meHeldItemValue;

    /// <summary>
    /// Set by GetBestAISquare when the chosen square is within one unit of the target; UpdateAI
    /// then treats reaching that square as the end of the path.
    /// </summary>
    bool mbPathComplete;

	public AIMover(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue) : 
		base(eSegmentEntity.AIMover, SpawnableObjectEnum.AIMover, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		this.mbNeedsLowFrequencyUpdate = true;
		this.mbNeedsUnityUpdate = true;

        // long.MinValue marks each coordinate set as not found; the rest of the class tests only
        // the X field.
        mnSearchHopperX = long.MinValue;
		mnSearchHopperY = long.MinValue;
		mnSearchHopperZ = long.MinValue;
        mnFromHopperX = long.MinValue;
        mnFromHopperY = long.MinValue;
        mnFromHopperZ = long.MinValue;

        mnToHopperX = long.MinValue;
		mnToHopperY = long.MinValue;
		mnToHopperZ = long.MinValue;
	}

    /// <summary>
    /// False until UnityUpdate has found the child objects; cleared when the game object is dropped
    /// or suspended.
    /// </summary>
    bool mbLinkedToGO;

    GameObject ControlledAI;
    GameObject HeldCube;

	public override void DropGameObject()
	{
		base.DropGameObject ();

        // Clearing the flag makes the next UnityUpdate look up the child objects of the new game
        // object.
        mbLinkedToGO = false;
	}

    /// <summary>
    /// Drops the scene references and clears mbLinkedToGO, so UnityUpdate looks them up again.
    /// </summary>
    public override void UnitySuspended()
    {
        mbLinkedToGO = false;
        ControlledAI = null;
        HeldCube = null;
        ReadoutText = null;
        AIText = null;
        ToLight = null;
        FromLight = null;
    }

    TextMesh ReadoutText;
    TextMesh AIText;

    Light ToLight;

    Light FromLight;

    

	public override void UnityUpdate()
    {
        mnUnityUpdates++;
        

		// Binding waits until the wrapper has a game object; until then the method returns before
		// any light, text or robot update.
		if( mbLinkedToGO == false )
		{
			if( this.mWrapper == null || this.mWrapper.mbHasGameObject == false )
			{
				return;
			}

            if (this.mWrapper.mGameObjectList == null)
            {
                Debug.LogError("AIMover missing game object #0?");
            }
            if (this.mWrapper.mGameObjectList[0].gameObject == null)
            {
                Debug.LogError("AIMover missing game object #0 (GO)?");
            }

            // Child objects are found by name under the first game object; the robot, both texts
            // and the held-cube marker are all driven through these references.
            this.ControlledAI = this.mWrapper.mGameObjectList[0].transform.Search("BuilderMinion").gameObject;
            this.ReadoutText = this.mWrapper.mGameObjectList[0].transform.Search("ReadoutText").gameObject.GetComponent<TextMesh>();
            this.AIText = this.mWrapper.mGameObjectList[0].transform.Search("AIText").gameObject.GetComponent<TextMesh>();
            this.HeldCube = this.mWrapper.mGameObjectList[0].transform.Search("Held Cube").gameObject;

            // The carried-cube marker starts hidden and is shown only after a successful pick-up.
            HeldCube.SetActive(false);

            // mAIPos is seeded from the model so the first path starts where the robot stands.
            this.mUnityPos = mWrapper.mGameObjectList[0].transform.position;
            this.mAIPos = ControlledAI.transform.position;

			mbLinkedToGO = true;


            FromLight = mWrapper.mGameObjectList[0].transform.Search("FromLight").gameObject.GetComponent<Light>();

            ToLight = mWrapper.mGameObjectList[0].transform.Search("ToLight").gameObject.GetComponent<Light>();

            // The robot's status text is hidden, though the refresh below keeps writing to it.
            AIText.gameObject.SetActive(false);
		}

        // FROM light: blinks red and green while searching for a FROM hopper (red at frame 0 of
        // each 30, green at frame 15), stays red while none is known in other states, and turns
        // blue once one is set.
        if (this.mnFromHopperX == long.MinValue)
        {
            if (this.meControllerState == eControllerState.eSearchingForHopperToTakeFrom)
            {
                if ((this.mnUnityUpdates % 30) == 0)
                {
                    FromLight.color = Color.red;
                }
                if ((this.mnUnityUpdates % 30) == 15)
                {
                    FromLight.color = Color.green;
                }
            }
            else
            {
                FromLight.color = Color.red;
            }
        }
        else
        {
            FromLight.color = Color.blue;
        }


        // The TO light follows the same scheme for the TO hopper.
        if (this.mnToHopperX == long.MinValue)
        {
            if (this.meControllerState == eControllerState.eSearchingForHopperToTakeTo)
            {
                if ((this.mnUnityUpdates % 30) == 0)
                {
                    ToLight.color = Color.red;
                }
                if ((this.mnUnityUpdates % 30) == 15)
                {
                    ToLight.color = Color.green;
                }
            }
            else
            {
                ToLight.color = Color.red;
            }
        }
        else
        {
            ToLight.color = Color.blue;
        }


        // Every 60th frame the readout shows the scan radius and hit count for the current search,
        // or the path state while the robot works.
        if ((this.mnUnityUpdates % 60) == 0)
        {
            this.ReadoutText.text = "Searching...";

            if (this.meControllerState == eControllerState.eSearchingForHopperToTakeFrom)
            {
                this.ReadoutText.text = "Searching FROM. Rad " + mnRad + ".Found:" + mnFound;
            }

            if (this.meControllerState == eControllerState.eSearchingForHopperToTakeTo)
            {
                this.ReadoutText.text = "Searching TO. Rad " + mnRad + ".Found:" + mnFound;
            }

            if (this.meControllerState == eControllerState.eWaitingForAIToFinishTask)
            {
                this.ReadoutText.text = "Path " + mbAIPathReady + "." + meAIState;
            }


            this.AIText.text = "Path " + mbAIPathReady + "." + meAIState;

            if (meHeldItemType != 0)
            {
                // mEntries is indexed by the held cube type.
                this.AIText.text += "\nCarrying " + TerrainData.mEntries [meHeldItemType].Name;
            }

            // This distance is refreshed only by LowFrequencyUpdate when a new square is
            // requested, so it can lag behind the robot.
            this.AIText.text += "\n" + mrAIApproxDistToTarget.ToString();
        }

		// Robot movement runs every frame once binding has succeeded.
		this.UpdateAI ();

	}

    /// <summary>
    /// Every state change goes through here so the 3-second start delay in UpdateAI restarts.
    /// </summary>
    void SetAIState(eAIState lNewState)
    {
        this.meAIState = lNewState;
        this.mrAIStateTimer = 0f;
    }

    /// <summary>
    /// Moves the robot towards mAINextSquare each frame and, once GetBestAISquare has marked the
    /// path complete and the robot is within 1.25 of its square, performs the pick-up or drop-off
    /// for the current task. It only flags that a new square is needed; LowFrequencyUpdate supplies
    /// it.
    /// </summary>
    void UpdateAI()
    {
        if (this.mbAIPathReady == true)
        {
            mrAIStateTimer += Time.deltaTime;

            Vector3 vWanted = mAINextSquare;
            var delta = (vWanted - ControlledAI.transform.position);

            float dist = delta.magnitude;
            // A robot exactly on its square keeps a zero direction here.
            if (dist > 0) delta /= dist;




            // Within 0.2 of the square the robot stops turning and moving, which keeps it from
            // circling the point.
            float fOffDist = 0.2f;

            bool bFacingPlayer = false;

            if (dist >= fOffDist)
            {
                // Blends the facing towards the direction of travel at a rate of 3 per second;
                // assigning transform.forward rotates the model to face the new vector.
                ControlledAI.transform.forward +=(delta-ControlledAI.transform.forward) * Time.deltaTime * 3.0f;

                // The robot only moves forward after more than 3 seconds in the current state.
                // Before that it only turns.
                if (mrAIStateTimer > 3.0f)
                {
                    // Moves 2 units per second along the current facing, not straight at the
                    // square, so the robot curves in while it turns.
                    ControlledAI.transform.position += ControlledAI.transform.forward * Time.deltaTime * 2f; ;
                    this.mAIPos = ControlledAI.transform.position;
                }
            }


            // The next square is requested at 1.25, before this one is reached; e.g. at distance
            // 1.0 the flag is set and the following low-frequency tick picks the next square, so
            // movement carries on.
            if (dist < 1.25f)
            {
                if (this.mbPathComplete == false)
                {
                    if (this.mbAIRequestsNextSquare == false)
                    {
                        this.mbAIRequestsNextSquare = true;
                    }
                }
                else
                {
                    //we can stop now
                    bFacingPlayer = true;
                   
                }
            }



            // Near home the robot creeps towards its square at 1 unit per second and turns to
            // match the machine's facing.
            if (meAIState == eAIState.eReturnToBase)
            {
                if (this.mrAIApproxDistToTarget < 2.0f)
                {
                    ControlledAI.transform.forward += (mWrapper.mGameObjectList[0].transform.forward - ControlledAI.transform.forward) * Time.deltaTime;
                    ControlledAI.transform.position += delta * Time.deltaTime * 1f;
                    this.mAIPos = ControlledAI.transform.position;
                }
            }




            // Task completion runs only while the controller is waiting on the robot.
            if (meControllerState == eControllerState.eWaitingForAIToFinishTask)
            {
                if (meAIState == eAIState.eGoingToCollect)
                {
                    if (meHeldItemType != 0)
                    {
                        Debug.LogError("AI is going to collect, but is already holding something - why?");
                    }

                    if (bFacingPlayer)
                    {
                        //it's facing us - we can grab it
                        Segment s = WorldScript.instance.GetSegment(mnFromHopperX, mnFromHopperY, mnFromHopperZ);

                        // A missing segment clears FROM and returns at once; the next
                        // LowFrequencyUpdate sees eWaitingOrders with no FROM and starts a new
                        // FROM search.
                        if (s == null)
                        {
                            this.mnFromHopperX = long.MinValue;
                            Debug.Log("FROM Hopper no longer exists!");
                            SetAIState(eAIState.eWaitingOrders);
                            this.mbAIPathReady = false;
                            return;
                        }

                        StorageHopper sh = (StorageHopper)s.FetchEntity(eSegmentEntity.StorageHopper, mnFromHopperX, mnFromHopperY, mnFromHopperZ);

                        if (sh != null)
                        {
                            // The permission is checked again on arrival, not only during the
                            // search; only RemoveOnly and AddAndRemove allow taking.
                            if (sh.mPermissions == StorageHopper.ePermissions.RemoveOnly || sh.mPermissions == StorageHopper.ePermissions.AddAndRemove)
                            {
                                if (sh.mnStorageUsed > 0)
                                {
                                    this.mrAIWaitTimer = 0;
                                    // Only ore is requested. If the hopper returns type 0, the
                                    // source is dropped and the robot goes back to waiting orders,
                                    // so a new search starts.
                                    sh.GetSpecificCube(StorageHopper.eRequestType.eOreOnly, out meHeldItemType, out meHeldItemValue);

                                    if (this.meHeldItemType == 0)
                                    {
                                        Debug.Log("AI Collected NULL type? Giving up and going back to base!");
                                        SetAIState(eAIState.eWaitingOrders);
                                        this.mbAIPathReady = false;
                                        this.mnFromHopperX = long.MinValue;
                                    }
                                    else
                                    {
                                        // The path stays ready here; LowFrequencyUpdate sees
                                        // eWaitingOrders with a held item, switches to
                                        // eGoingtoDropOff, clears the path and targets the TO
                                        // hopper.
                                        SetAIState(eAIState.eWaitingOrders);

                                        HeldCube.SetActive(true);


                                        Debug.Log("AI Collected " + TerrainData.GetNameForValue(this.meHeldItemType, this.meHeldItemValue));
                                    }
                                }
                                else
                                {
                                    // An empty hopper is waited on frame by frame; e.g. at 60
                                    // frames per second the 90-second limit takes 5400 frames,
                                    // after which FROM is cleared and a new search follows.
                                    this.mrAIWaitTimer +=Time.deltaTime;

                                    if (this.mrAIWaitTimer > 90)
                                    {
                                        this.mrAIWaitTimer = 0;
                                        Debug.Log("Hopper didn't get resources in 90 seconds. Giving up.");
                                        SetAIState(eAIState.eWaitingOrders);
                                        this.mbAIPathReady = false;

                                        mnFromHopperX = long.MinValue;
                                    }

                                }
                            }
                            else
                            {
                                Debug.Log("Hopper no longer valid for removing (Permission set to " + sh.mPermissions + ")");
                                SetAIState(eAIState.eWaitingOrders);
                                this.mbAIPathReady = false;
                                this.mnFromHopperX = long.MinValue;
                            }
                            
                        }
                        else
                        {
                            Debug.Log("FROM Hopper no longer exists!");
                            SetAIState(eAIState.eWaitingOrders);
                            this.mbAIPathReady = false;
                            this.mnFromHopperX = long.MinValue;
                        }
                    }
                }
                else if (meAIState == eAIState.eGoingtoDropOff)
                {
                    // This is only logged; the drop-off below still runs with the held values.
                    if (meHeldItemType == 0)
                    {
                        Debug.LogError("Robot is somehow carrying NULL item to Storage Hopper?");
                    }

                    if (bFacingPlayer)
                    {
                        Segment s = WorldScript.instance.GetSegment(mnToHopperX, mnToHopperY, mnToHopperZ);

                        if (s == null)
                        {
                            this.mnToHopperX = long.MinValue;
                            Debug.Log("TO Hopper no longer exists!");
                            SetAIState(eAIState.eWaitingOrders);
                            this.mbAIPathReady = false;
                            return;
                        }

                        StorageHopper sh = (StorageHopper)s.FetchEntity(eSegmentEntity.StorageHopper, mnToHopperX, mnToHopperY, mnToHopperZ);

                        if (sh != null)
                        {
                            if (sh.mPermissions == StorageHopper.ePermissions.AddOnly || sh.mPermissions == (StorageHopper.ePermissions.AddAndRemove))
                            {
                                // AddCube is called only when at least one slot is free;
                                // afterwards the hand is cleared and the path closed, so the
                                // following LowFrequencyUpdate sends the robot to collect again
                                // while both hoppers are set.
                                if (sh.mnStorageFree > 0)
                                {
                                    this.mrAIWaitTimer = 0;
                                    sh.AddCube(meHeldItemType, meHeldItemValue);

                                    this.meHeldItemType = 0;
                                    this.meHeldItemValue = 0;
                                    HeldCube.SetActive(false);

                                    SetAIState(eAIState.eWaitingOrders);
                                    this.mbAIPathReady = false;
                                }
                                else
                                {

                                    // Same 90-second wait as the pick-up, here for free space; on
                                    // timeout TO is cleared and a new TO search follows.
                                    this.mrAIWaitTimer += Time.deltaTime;

                                    if (this.mrAIWaitTimer > 90.0f)
                                    {
                                        this.mrAIWaitTimer = 0;
                                        Debug.Log("Hopper didn't get room in 90 seconds. Giving up.");
                                        SetAIState(eAIState.eWaitingOrders);
                                        this.mbAIPathReady = false;

                                        mnToHopperX = long.MinValue;
                                    }

                                }
                            }
                            else
                            {
                                Debug.Log("Hopper no longer valid for adding to (Permission set to " + sh.mPermissions + ")");
                                SetAIState(eAIState.eWaitingOrders);
                                this.mbAIPathReady = false;
                                this.mnToHopperX = long.MinValue;
                            }

                        }
                        else
                        {
                            Debug.Log("FROM Hopper no longer exists!");
                            SetAIState(eAIState.eWaitingOrders);
                            this.mbAIPathReady = false;
                            this.mnToHopperX = long.MinValue;
                        }
                    }
                
                }


                else if (this.meAIState == eAIState.eWaitingOrders)
                {
                    // A robot in eWaitingOrders with a path ready stops once the last measured
                    // distance falls below 0.1.
                    if (this.mrAIApproxDistToTarget < 0.1f)
                    {
                        this.mbAIPathReady = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Distance from mAIPos to mAITargetPos at the last square request; 999.9 is written when a
    /// task starts so the near-target checks in UpdateAI cannot fire before a real value exists.
    /// </summary>
    float mrAIApproxDistToTarget;


    /// <summary>
    /// Set by UpdateAI near the current square and when a path starts; cleared only by
    /// GetBestAISquare once it finds a square.
    /// </summary>
    bool mbAIRequestsNextSquare;

    float mrReadoutTick;




	/// <summary>
	/// Clamps power, advances any running hopper search, turns eWaitingOrders into the next robot
	/// task, then supplies a new square when UpdateAI has asked for one.
	/// </summary>
	public override void LowFrequencyUpdate ()
	{
        
		// Example: 40 stored with a 32 maximum is cut to 32, giving normalised 1 and remaining 0.
		if (this.mrCurrentPower > this.mrMaxPower)
			this.mrCurrentPower = this.mrMaxPower;
		this.mrNormalisedPower = this.mrCurrentPower / this.mrMaxPower;
		this.mrRemainingCapacity = this.mrMaxPower - this.mrCurrentPower;
		this.mrSparePowerCapacity = this.mrMaxPower - this.mrCurrentPower;


        if (this.meControllerState == eControllerState.eSearchingForHopperToTakeFrom || this.meControllerState == eControllerState.eSearchingForHopperToTakeTo)
        {
            // The first tick in a search state only starts the scan; stepping begins on the next
            // tick.
            if (this.mbDoingPing == false)
            {
                StartPing();

               Debug.LogWarning("AIM Starting Ping!");
            }
            else {
                for (int i = 0; i < this.mnSearchCount; i++)
                {
                    this.UpdateSearch();
                }

                if (this.mnSearchCount > 512)
                {
                    this.mnSearchCount = 512;
                }
            }
        }


        if (this.meControllerState == eControllerState.eWaitingForAIToFinishTask)
        {
            if (meAIState == eAIState.eWaitingOrders)
            {

                // With either end missing the controller goes back to searching and the robot
                // heads home; if both are missing FROM wins, because it is assigned last.
                if (this.mnToHopperX == long.MinValue || this.mnFromHopperX == long.MinValue)
                {
                    if (this.mnToHopperX == long.MinValue)
                    {
                        this.meControllerState = eControllerState.eSearchingForHopperToTakeTo;
                        Debug.Log("TO Hopper no longer valid, need to re-search");
                    }
                    if (this.mnFromHopperX == long.MinValue)
                    {
                        this.meControllerState = eControllerState.eSearchingForHopperToTakeFrom;
                        Debug.Log("FROM Hopper no longer valid, need to re-search");

                    }

                    Debug.Log("AI set to Return to Base whilst we search");
                    SetAIState(eAIState.eReturnToBase);
                    this.mbAIPathReady = true;
                    // mUnityPos is the machine position read when binding, used as the home
                    // target.
                    mAITargetPos = this.mUnityPos;
                    mbAIRequestsNextSquare = true;
                    return;

                }

                // An empty hand means collect and a held cube means drop off; both clear the path
                // so the blocks below assign a target on this same tick.
                if (this.meHeldItemType == 0)
                {
                    //then it's off to pick something up
                    SetAIState(eAIState.eGoingToCollect);

                    this.mbAIPathReady = false;
                }
                else
                {
                    //then it's off to drop it off
                    SetAIState(eAIState.eGoingtoDropOff);
                    
                    this.mbAIPathReady = false;
                }

            }

            if (meAIState == eAIState.eGoingToCollect && this.mbAIPathReady == false)
            {

                if (this.mnFromHopperX == long.MinValue)
                {
                    Debug.LogError("Error, AI was about to be sent to corner of universe - why?");
                }

                // Hopper world coordinates are converted to Unity space, and mAIPos becomes the
                // first square so the path starts from where the robot is.
                this.mAITargetPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(this.mnFromHopperX, this.mnFromHopperY, mnFromHopperZ); 
                this.mrAIApproxDistToTarget = 999.9f;
                this.mbAIPathReady = true;
                this.mbAIRequestsNextSquare = true;
                this.mAINextSquare = this.mAIPos;
            }


            if (meAIState == eAIState.eGoingtoDropOff)
            {
                if (this.meHeldItemType == 0)
                {
                    Debug.LogWarning("Cannot assign DropOff to AI with no carried item!");

                    SetAIState(eAIState.eReturnToBase);
                }

                if (this.mbAIPathReady == false)
                {
                    if (this.mnToHopperX == long.MinValue)
                    {
                        Debug.LogError("Error, AI was about to be sent to corner of universe - why?");
                    }

                    this.mAITargetPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(this.mnToHopperX, this.mnToHopperY, mnToHopperZ);
                    this.mrAIApproxDistToTarget = 999.9f;
                    this.mbAIPathReady = true;
                    this.mbAIRequestsNextSquare = true;
                    this.mAINextSquare = this.mAIPos;
            
                }
            }

            // A square is chosen only when UpdateAI has asked for one; within 1.0 of the target
            // none is chosen and the request stays set.
            if (this.mbAIPathReady == true)
            {
                if (this.mbAIRequestsNextSquare == true)
                {

                    mrAIApproxDistToTarget = (mAITargetPos - mAIPos).magnitude;


                    if (this.mrAIApproxDistToTarget <= 1.0f)
                    {
                        Debug.Log("AI requesting new square, but, let's be honest, it's pretty much already there!");
                    }
                    else
                    {
                        mAINextSquare = GetBestAISquare();
                    }
                }

            }
        }

	}

    /// <summary>
    /// Greedy one-step path choice from mAINextSquare: of the 14 neighbours left after removing
    /// horizontal diagonals and the centre, it takes the one nearest mAITargetPos whose cube value
    /// is 1 or 505. The world cube is read only for a candidate that would beat the current best,
    /// so nNok counts only blocked cubes that were closer.
    /// </summary>
    Vector3 GetBestAISquare()
    {

        float rrBestDot = float.MaxValue;
        Vector3 vBest = this.mAITargetPos;

        long lx,ly,lz;
        // Cube coordinates of the current square, so each neighbour offset maps to the same offset
        // in Unity space.
        WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity(mAINextSquare,out lx,out ly,out lz);

        ushort lValue;



        int nNok = 0;
        for (int ii = -1; ii <= 1; ii++)
        {
            for (int jj = -1; jj <= 1; jj++)
            {
                for (int kk = -1; kk <= 1; kk++)
                {
                    if( ii != 0 && kk != 0 ) //no horizontal diagonal moves
                    {
                        continue;
                    }

                    if( ii == 0 && jj == 0 && kk == 0 )
                    {
                        continue;
                    }

                    Vector3 vTest = mAINextSquare + new Vector3(ii,jj,kk);
                    Vector3 vDelta = vTest - mAITargetPos;
                    // Squared distance is enough for comparing candidates and avoids a square
                    // root.
                    float rrDot = vDelta.sqrMagnitude;

                    if( rrDot < rrBestDot )
                    {
                        lValue = WorldScript.instance.GetCube (lx + ii, ly + jj, lz + kk);

                        if( lValue == 1 || lValue == 505 )
                        {
                            rrBestDot = rrDot;
                            vBest = vTest;
                        }
                        else
                        {
                            nNok++;
                        }
                    }

                }
            }
        }


        // No accepted neighbour: the current square is returned and the request flag stays set, so
        // the next tick tries again.
        if( rrBestDot == float.MaxValue )
        {
            Debug.Log ("AI Mover is stuck. It should whimper for help now!" + nNok + " blocked cubes!" );
            return mAINextSquare;
        }
        else{
            // Under one squared unit means the chosen square sits on the target; e.g. with the
            // target at (10.5,0.5,4.5) and the current square at (9.5,0.5,4.5), the candidate
            // (10.5,0.5,4.5) scores 0 and the path is complete.
            if( rrBestDot < 1 )
            {
                this.mbPathComplete = true;
            }
            else
            {
                this.mbPathComplete = false;
            }




            this.mbAIRequestsNextSquare = false;
            //vBest is at even coords - make it on x.5
            vBest.x = Mathf.Floor(vBest.x);
            // Floor then add 0.5 puts the result on a cube centre, e.g. 10.0 and 10.7 both become
            // 10.5.
            vBest.y = Mathf.Floor(vBest.y);
            vBest.z = Mathf.Floor(vBest.z);
            vBest.x += 0.5f;
            vBest.y += 0.5f;
            vBest.z += 0.5f;

            return vBest;
        }
    }


	/// <summary>
	/// Hit from the latest scan step; reset to long.MinValue by StartPing and at the start of each
	/// UpdatePing.
	/// </summary>
	long mnSearchHopperX;
	long mnSearchHopperY;
	long mnSearchHopperZ;


	/// <summary>
	/// Chosen source hopper; its X is cleared when it proves missing, no longer allows removal or
	/// stays empty for 90 seconds.
	/// </summary>
	long mnFromHopperX;
    long mnFromHopperY;
    long mnFromHopperZ;
    
    /// <summary>
    /// Chosen destination hopper, cleared the same way when missing, not accepting adds or without
    /// room for 90 seconds.
    /// </summary>
    long mnToHopperX;
    long mnToHopperY;
    long mnToHopperZ;


    /// <summary>
    /// Advances the scan one position and, if that position held a cube valued 505, checks the
    /// storage hopper entity there against what the current search needs. A FROM candidate must
    /// allow removal and hold something; a TO candidate must allow adding, have room and differ
    /// from FROM. Accepting one either starts the TO search with a fresh scan or, when both ends
    /// are known, stops scanning and hands control to the robot.
    /// </summary>
    void UpdateSearch()
    {
        UpdatePing();
        if (this.mnSearchHopperX != long.MinValue)
        {
            StorageHopper sh = (StorageHopper)WorldScript.instance.GetSegment(mnSearchHopperX, mnSearchHopperY, mnSearchHopperZ).FetchEntity(eSegmentEntity.StorageHopper, mnSearchHopperX, mnSearchHopperY, mnSearchHopperZ);
            if (sh != null)
            {
                if (this.meControllerState == eControllerState.eSearchingForHopperToTakeFrom)
                {
                    if (sh.mPermissions == StorageHopper.ePermissions.AddOnly)
                    {
                        return; //not for our purposes
                    }

                    if (sh.mPermissions == StorageHopper.ePermissions.Locked)
                    {
                        return; //not for our purposes
                    }

                    if (sh.mnStorageUsed > 0)
                    {
                        this.mnFromHopperX = mnSearchHopperX;
                        this.mnFromHopperY = mnSearchHopperY;
                        this.mnFromHopperZ = mnSearchHopperZ;

                        if (mnToHopperX == long.MinValue)
                        {
                            Debug.Log("Successfully found hopper to take FROM; now searching for TO");
                            this.meControllerState = eControllerState.eSearchingForHopperToTakeTo;
                            StartPing();
                        }
                        else
                        {
                            Debug.Log("Successfully found hopper to take FROM; already have TO; starting AI to collect");
                            this.meControllerState = eControllerState.eWaitingForAIToFinishTask;
                            SetAIState(eAIState.eWaitingOrders);
                            // Clearing mbDoingPing stops the scan, so the next search begins with
                            // a fresh StartPing.
                            mbDoingPing = false;
                        }
                    }
                }
                else if (this.meControllerState == eControllerState.eSearchingForHopperToTakeTo)
                {
                    if (sh.mPermissions == StorageHopper.ePermissions.RemoveOnly)
                    {
                        return; //not for our purposes
                    }

                    if (sh.mPermissions == StorageHopper.ePermissions.Locked)
                    {
                        return; //not for our purposes
                    }

                    if (sh.mnStorageFree > 0)
                    {
                        // Only the FROM position is excluded, so one hopper cannot serve as both
                        // ends.
                        if (mnSearchHopperX == mnFromHopperX && mnSearchHopperY == mnFromHopperY && mnSearchHopperZ == mnFromHopperZ)
                        {
                            Debug.Log("Skipping hopper - it's the same as the one we have!");
                        }
                        else
                        {

                            this.mnToHopperX = mnSearchHopperX;
                            this.mnToHopperY = mnSearchHopperY;
                            this.mnToHopperZ = mnSearchHopperZ;
                            this.meControllerState = eControllerState.eWaitingForAIToFinishTask;
                            SetAIState(eAIState.eWaitingOrders);
                            Debug.Log("Successfully found hopper to take TO; starting AI to collect");
                            mbDoingPing = false;
                        }
                    }
                }
            }
        }
    }


	/// <summary>
	/// Total scan steps taken; it is only ever incremented.
	/// </summary>
	int mnPings = 0;


    /// <summary>
    /// True while a scan is running; UpdatePing does nothing while it is false.
    /// </summary>
    bool mbDoingPing = false;

	/// <summary>
	/// Scan cursor: mnPingX and mnPingY are the X and Y offsets, mnRad the current Manhattan
	/// radius.
	/// </summary>
	int mnPingX;
	int mnPingY;
	int mnRad;

	int maxx;
	int maxy;

    /// <summary>
    /// Cube hits in the current sweep, shown in the readout; reset by StartPing.
    /// </summary>
    int mnFound = 0;

    /// <summary>
    /// Limit on the scan radius and on each offset; passing it restarts the sweep from radius 0.
    /// </summary>
    int maxRadius = 64;


	/// <summary>
	/// Resets the scan to radius 0 at the machine's own cube and clears the previous hit and count.
	/// </summary>
	void StartPing()
	{
        this.mnPingX = 0;
        this.mnPingY = 0;
        this.mnRad = 0;
        this.mbDoingPing = true;
        this.mnFound = 0;
        this.mnSearchHopperX = long.MinValue;
        this.mnSearchHopperY = long.MinValue;
        this.mnSearchHopperZ = long.MinValue;


	}


	/// <summary>
	/// Checks one or two cubes per call, walking the shell of cubes whose absolute X, Y and Z
	/// offsets add up to mnRad. For X offset j, Y offsets run from -(rad-|j|) to rad-|j| and the Z
	/// offset is what remains, tested on both sides when non-zero. Example at radius 2, j=1: k=-1
	/// and k=1 give z 0, while k=0 gives z +1 and -1.
	/// </summary>
	void UpdatePing()
	{


        if (mbDoingPing == false)
        {
            return;
        }



		bool bOK;

			this.mnSearchHopperX = long.MinValue;
			this.mnSearchHopperY = long.MinValue;
			this.mnSearchHopperZ = long.MinValue;

            this.mnPings++;

            int rad = this.mnRad;
			int j = this.mnPingX;
			int k = this.mnPingY;
			bool bMightBeOK = true;
			int absj = Mathf.Abs(j);

			int maxy =  ((rad - absj) >= this.maxRadius)? this.maxRadius :(rad - absj);
			int maxx = (rad >= this.maxRadius) ? this.maxRadius : rad;

			// i is the Z offset left after X and Y use part of the radius; positions outside plus
			// or minus maxRadius are skipped.
			int i = (rad - absj) - Mathf.Abs (k);
			if ((i < -this.maxRadius) || (i > this.maxRadius))
			{
				bMightBeOK = false;
			}

			if( bMightBeOK == true )
			{
				long lx = this.mnX + j;
                long ly = this.mnY + k;
                long lz = this.mnZ + i;
                ushort lValue = WorldScript.instance.GetCube (lx, ly, lz);

				bOK = false;
                // Only a cube value of 505 counts as a hit; the hopper entity there is checked
                // later by UpdateSearch.
                if (lValue == 505)
				{
					bOK = true;
				}



				if( bOK == true )
				{
					mnFound++;
					mnSearchHopperX = lx;
					mnSearchHopperY = ly;
					mnSearchHopperZ = lz;
				}

				// A zero Z offset is a single position, so the mirror check is skipped to avoid
				// counting it twice; if both sides hit, the second becomes this step's hit.
				if( i != 0 )
				{
					lz = this.mnZ-i;
					lValue = WorldScript.instance.GetCube (lx, ly, lz);

					bOK = false;
                    if (lValue == 505)
					{
						bOK = true;
					}




					if( bOK == true )
					{
						mnFound++;
						mnSearchHopperX = lx;
						mnSearchHopperY = ly;
						mnSearchHopperZ = lz;
					}

				}
			}

			// Advance Y; past its range move X and reset Y; past X's range grow the radius. From a
			// fresh start, radius 0 checks the machine's own cube, then radius 1 begins at X -1, Y
			// 0.
			this.mnPingY++;
			if( this.mnPingY > maxy )
			{
				mnPingX++;
				if( mnPingX > maxx )
				{
					this.mnRad++;
					maxx = (this.mnRad >= this.maxRadius) ? this.maxRadius : this.mnRad;
					this.mnPingX = -maxx;
					// Beyond maxRadius the sweep starts over at radius 0 with a zero hit count.
					if( this.mnRad > this.maxRadius )
					{
						//start over
						this.StartPing ();

					}

				}
				absj = Mathf.Abs(this.mnPingX);
				maxy = ((this.mnRad - absj) >= this.maxRadius) ? this.maxRadius : (this.mnRad - absj);
				this.mnPingY = -maxy;
			}
			return;
	}




	/// <summary>
	/// Nothing is saved and Write and Read are empty, so found hoppers and any carried cube are not
	/// kept.
	/// </summary>
	public override bool ShouldSave ()
	{
		return false;
	}

	public override void Write (BinaryWriter writer)
	{
	}

	public override void Read (BinaryReader reader, int entityVersion)
	{
	}




	/// <summary>
	/// Room left below the 32 maximum; e.g. 20 stored leaves 12.
	/// </summary>
	public float GetRemainingPowerCapacity()
	{
		return mrMaxPower - mrCurrentPower;
	}	

	public float GetMaximumDeliveryRate()
	{
		return 32f;
	}

	public float GetMaxPower()
	{
		return mrMaxPower;
	}

	/// <summary>
	/// All or nothing: with 12 of room, 16 is refused and nothing is added, while 12 is accepted.
	/// </summary>
	public bool DeliverPower(float amount)
	{
		if(amount > GetRemainingPowerCapacity())
		{
			return false;
		}
		
		mrCurrentPower += amount;

		return true;
	}
	
	/// <summary>
	/// Accepts power from any entity.
	/// </summary>
	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		return (true);
	}	
}
