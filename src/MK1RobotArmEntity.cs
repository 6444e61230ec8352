/*
 * Moves cubes between two conveyors: it takes from the cell one step along mForwards and delivers
 * to the cell one step behind, and only takes cubes whose type matches mOreCollectionType, which
 * CycleRecipe steps through. Two paths share the same state (meGrabState, mrGrabTimer, the carried
 * type and value, and the cached conveyors). With no game object linked, LowFrequencyUpdate runs
 * DoRemoteLGFPSim, a delay-based simulation that only uses eRest and eDroppingOff. Once linked,
 * UnityUpdate animates the joints toward the mbWristDown/mbArmExtend targets and advances timed
 * states in UpdateGrabState, while LowFrequencyUpdate does the conveyor handoffs at eRest,
 * eMovingToCollect, eMoveToDrop and eDroppingOff. Saving stores only the collection type plus
 * fixed padding.
 */
using System;
using System.IO;
using UnityEngine;
using System.Diagnostics;

public class MK1RobotArmEntity : MachineEntity
{
    /// <summary>
    /// States advance in declaration order through IncrementGrabState's ++, so reordering members
    /// changes the cycle; eNumStates is never held and wraps back to eRest.
    /// </summary>
    enum eGrabState
    {
        eRest,
        eMovingToCollect,
        eCollectedMovingToSpin,
        eSpinToDrop,
        eMoveToDrop,
        eDroppingOff,
        eDroppedMovingToSpin,
        eCollectedSpinningToRest,
        eReturning,
        eNumStates
    }


    int mnLFUpdates = 0;
    public bool mbLinkedToGO = false;
    /// <summary>
    /// Unit facing vector built from the rotation flags; the collection conveyor is at +mForwards
    /// and the delivery conveyor at -mForwards.
    /// </summary>
    Vector3 mForwards;

    /// <summary>
    /// Seconds spent in the current state: IncrementGrabState resets it to 0 and UpdateGrabState
    /// adds Time.deltaTime each frame.
    /// </summary>
    float mrGrabTimer = 0;
    eGrabState meGrabState = eGrabState.eRest;
    bool mbTemp;

    GameObject Robot_Arm_Link1_Holder;
    GameObject Robot_Arm_Swivel_Holder;
    GameObject Robot_Arm_Link3_Holder;
    GameObject Robot_Arm_ClawBase_Holder;
    GameObject Moving_Item_Obj;
    GameObject DebugText;

    /// <summary>
    /// Remaining swivel time: it falls by 2 per second while the swivel turns 180 degrees per
    /// second, so a value of 2 gives one second of spin, about 180 degrees.
    /// </summary>
    float mrRotateTime = 0;

    /// <summary>
    /// Targets the UnityUpdate animation moves toward by one degree per frame; they are set by the
    /// grab states, not applied directly.
    /// </summary>
    bool mbWristDown;
    bool mbArmExtend;

    public string mStatus;

    int mnUpdates = 0;
    

    public bool mbHasConveyorToCollectFrom;
    public bool mbHasConveyorToDeliverTo;
    public bool mbConveyorHadWrongType;

    /// <summary>
    /// Saved by Write; a conveyor cube is taken only when its type equals this value.
    /// </summary>
    public ushort mOreCollectionType = 0;
    /// <summary>
    /// 0 means the arm is holding nothing; this value isn't saved, so after loading it starts at 0.
    /// </summary>
    ushort mCurrentOreCarryType = 0;
    ushort mCurrentCarryValue = 0;

    ConveyorEntity mSourceConveyor = null;
    ConveyorEntity mDestConveyor = null;

    /// <summary>
    /// Asks UnityUpdate to show, hide or retexture the held-item object on its next frame.
    /// </summary>
    bool mbCarriedCubeNeedsConfiguring = false;

    /// <summary>
    /// Countdown in seconds used only by DoRemoteLGFPSim, reduced by
    /// LowFrequencyThread.mrPreviousUpdateTimeStep.
    /// </summary>
    float mrLFGPDelay = 0;

    public MK1RobotArmEntity(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue)
        : base(eSegmentEntity.MK1RobotArm, SpawnableObjectEnum.MK1RobotArm, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;

        // For example, unrotated flags give (0,0,1), so collection is at z+1 and delivery at z-1.
        mForwards = SegmentCustomRenderer.GetRotationQuaternion(flags) * Vector3.forward;
        mForwards.Normalize();
    }

    public override void DropGameObject()
    {
        base.DropGameObject();
        // With the flag cleared, the next UnityUpdate rebinds the child objects and
        // LowFrequencyUpdate meanwhile uses DoRemoteLGFPSim.
        mbLinkedToGO = false;
    }


    public override void UnitySuspended()
    {
        // Drops every cached child reference so none is used after suspension; the next
        // UnityUpdate finds them again.
        mbLinkedToGO = false;
        Robot_Arm_Link1_Holder = null;
        Robot_Arm_Swivel_Holder = null;
        Robot_Arm_Link3_Holder = null;
        Robot_Arm_ClawBase_Holder = null;
        Moving_Item_Obj = null;       
        DebugText = null;
    }

    public override void OnUpdateRotation(byte newFlags)
    {
        // Recomputed so the conveyor checks follow the new facing.
        base.OnUpdateRotation(newFlags);
        // Update our forwards Vector3
        mForwards = SegmentCustomRenderer.GetRotationQuaternion(newFlags) * Vector3.forward;
        mForwards.Normalize();        
    }

    public override bool ShouldSave()
    {
        return true;
    }

    /// <summary>
    /// Layout is a ushort type, a zero ushort and eight zero floats (36 bytes); Read must consume
    /// exactly this sequence.
    /// </summary>
    public override void Write(BinaryWriter writer)
    {
        writer.Write(mOreCollectionType);

        writer.Write((ushort)0);

        float dummy = 0;
        writer.Write(dummy);
        writer.Write(dummy);
        writer.Write(dummy);
        writer.Write(dummy);
        writer.Write(dummy);
        writer.Write(dummy);
        writer.Write(dummy);
        writer.Write(dummy);
    }

    public override void Read(BinaryReader reader, int entityVersion)
    {
        // entityVersion is not used; the fields are read in Write's order and all but the
        // collection type are discarded.
        mOreCollectionType = reader.ReadUInt16();
        reader.ReadUInt16();

        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();
    }


    public override void UnityUpdate()
    {
        // Frame counter shown in the status text built by IncrementGrabState.
        mnUpdates++;
        // Binding happens on the first frame a wrapper with a game object list exists; that frame
        // returns without animating.
        if (!mbLinkedToGO)
        {
            if (mWrapper == null)
            {
                return;
            }

            if (mWrapper.mGameObjectList == null)
            {
                return;
            }
            // Only logs and does not return, so the Search calls below still run.
            if (mWrapper.mGameObjectList[0].gameObject == null)
            {
                UnityEngine.Debug.LogError("Smelter missing game object #0 (GO)?");
            }
            // Find Base
          
            Robot_Arm_Swivel_Holder = mWrapper.mGameObjectList[0].gameObject.transform.Search("Robot_Arm_Swivel_Holder").gameObject;
            Robot_Arm_Link3_Holder = mWrapper.mGameObjectList[0].gameObject.transform.Search("Robot_Arm_Link3_Holder").gameObject;
            Robot_Arm_ClawBase_Holder = mWrapper.mGameObjectList[0].gameObject.transform.Search("Robot_Arm_ClawBase_Holder").gameObject;
            Robot_Arm_Link1_Holder = mWrapper.mGameObjectList[0].gameObject.transform.Search("Robot_Arm_Link1_Holder").gameObject;
            Moving_Item_Obj = mWrapper.mGameObjectList[0].gameObject.transform.Search("Moving Item Obj").gameObject;            
            DebugText = mWrapper.mGameObjectList[0].gameObject.transform.Search("DebugText").gameObject;            
            // Hidden, though its text is still refreshed from mStatus every frame.
            DebugText.SetActive(false);


            // Forces the held-item visual to match the carried type after rebinding.
            mbCarriedCubeNeedsConfiguring = true;
            // And we are done
            mbLinkedToGO = true;

            return;
        }
        DebugText.GetComponent<TextMesh>().text = mStatus;

        // Update our moving item obj
        if (mbCarriedCubeNeedsConfiguring)
        {
            // A carried type of 0 hides the held item; otherwise it is shown and textured from the
            // type and value.
            if (mCurrentOreCarryType == 0)
            {
                Moving_Item_Obj.SetActive(false);
            }
            else
            {
                Moving_Item_Obj.SetActive(true);
                ushort material = mCurrentCarryValue;

                if (CubeHelper.IsOre(mCurrentOreCarryType))
                {
                    material = 0xffff;
                }

                SetUVOnCubeToTerrainIndex.SetMaterialUV(Moving_Item_Obj.GetComponent<Renderer>(), mCurrentOreCarryType, material, true);
            }
        }


        // Unity reports eulerAngles in 0..360, so a small negative tilt reads as about 359;
        // stepping +1 per frame brings it back toward 0.
        if (Robot_Arm_Link3_Holder.transform.eulerAngles.x > 270)
        {
            Robot_Arm_Link3_Holder.transform.Rotate(1, 0, 0);
        }

        // The wrist link turns 1 degree per frame while the claw base turns 4, so the claw spins
        // four times faster until the link reaches 90.
        if (mbWristDown)
        {
            // rotate upwards to 90
            if (Robot_Arm_Link3_Holder.transform.eulerAngles.x < 90)
            {
                Robot_Arm_Link3_Holder.transform.Rotate(1, 0, 0);
                Robot_Arm_ClawBase_Holder.transform.Rotate(0, 0, 4f);
            }
        }

        // Stops once the angle is 1 or less rather than exactly 0, since steps are whole degrees.
        if (!mbWristDown)
        {
            // rotate downwards to zero
            if (Robot_Arm_Link3_Holder.transform.eulerAngles.x > 1)
            {
                Robot_Arm_Link3_Holder.transform.Rotate(-1, 0, 0);
                Robot_Arm_ClawBase_Holder.transform.Rotate(0, 0, -4f);
            }
        }

        if (mbArmExtend)
        {
            // Rotate upwards to 45
            if (Robot_Arm_Link1_Holder.transform.eulerAngles.x < 45)
            {
                Robot_Arm_Link1_Holder.transform.Rotate(1, 0, 0);
            }
        }

        if (!mbArmExtend)
        {
            // Rotate downwards to 0
            if (Robot_Arm_Link1_Holder.transform.eulerAngles.x > 1)
            {
                Robot_Arm_Link1_Holder.transform.Rotate(-1, 0, 0);
            }
        }


        // Rotate our swivel holder at 180 degrees per second
        if (mrRotateTime > 0)
        {
            // Example: with mrRotateTime 2 at 60 fps, each frame removes about 0.033 and turns 3
            // degrees, so 60 frames turn about 180 degrees.
            mrRotateTime -= Time.deltaTime*2;

            Robot_Arm_Swivel_Holder.transform.Rotate(0, Time.deltaTime * 90 * 2, 0);
        }


        // Because localEulerAngles is in 0..360, an angle of 350 is reduced one degree per frame
        // until it reaches 1.
        if (meGrabState == eGrabState.eRest)
        {
            // Rotate towards 0
            if (Robot_Arm_Swivel_Holder.transform.localEulerAngles.y > 1)
            {
                Robot_Arm_Swivel_Holder.transform.Rotate(0, -1, 0);
            }

            if (Robot_Arm_ClawBase_Holder.transform.localEulerAngles.z > 1)
            {
                Robot_Arm_ClawBase_Holder.transform.Rotate(0, 0, -1);
            }
        }

        // Runs after the animation so state changes made here take effect on the next frame's
        // pose.
        UpdateGrabState();        
    }

    void UpdateGrabState()
    {
        // eRest is left only when DoLFGPRest calls IncrementGrabState from LowFrequencyUpdate.
        if (meGrabState == eGrabState.eRest)
        {
            return;
        }


        // Timeouts: eSpinToDrop advances after 2 seconds and every other state after 60, so a
        // state waiting on a conveyor that never answers still moves on.
        if (meGrabState == eGrabState.eSpinToDrop)
        {
            if (mrGrabTimer > 2)
            {
                IncrementGrabState();
            }
        }
        else if (mrGrabTimer > 60)
        {
            IncrementGrabState();
        }

        // The wrist target goes up at once and the arm extends after 1 second; MovingToCollect
        // takes the cube after 1.25 seconds.
        if (meGrabState == eGrabState.eMovingToCollect)
        {
            // Lower our wirst
            if (mrGrabTimer > 0)
            {
                mbWristDown = false;
            }

            if (mrGrabTimer > 1)
            {
                mbArmExtend = true;
            }
        }


        // Retracts, then after 0.5 seconds raises the wrist and advances into eSpinToDrop, which
        // starts a 2-second swivel.
        if (meGrabState == eGrabState.eCollectedMovingToSpin)
        {            
            if (mrGrabTimer > 0)
            {
                mbArmExtend = false;
            }

            if (mrGrabTimer > 0.5f)
            {
                mbWristDown = true;
            }
            
            if (mrGrabTimer > 0.5f)
            {
                IncrementGrabState();
            }
        }

        if (meGrabState == eGrabState.eSpinToDrop)
        {
            if (mrGrabTimer > 2)
            {
                IncrementGrabState();
            }
        }

        // Same pose sequence as collecting; UpdateDroppingOff hands over the cube after 1.5
        // seconds in this state.
        if (meGrabState == eGrabState.eDroppingOff)
        {
            // Lower our wirst
            if (mrGrabTimer > 0)
            {
                mbWristDown = false;
            }


            if (mrGrabTimer > 1)
            {
                mbArmExtend = true;
            }
        }


        // After 1 second this advances into eCollectedSpinningToRest, which starts a second
        // 180-degree swivel, giving a full turn.
        if (meGrabState == eGrabState.eDroppedMovingToSpin)
        {
            if (mrGrabTimer > 0)
            {
                mbArmExtend = false;
            }

            if (mrGrabTimer > 0.5f)
            {
                mbWristDown = true;
            }

            if (mrGrabTimer > 1.0f)
            {
                IncrementGrabState();
            }
        }

        if (meGrabState == eGrabState.eCollectedSpinningToRest)
        {
            // raise the claw to finish resting

            if (mrGrabTimer > 0)
            {
                mbWristDown = true;
            }

            if (mrGrabTimer > 0.5f)
            {
                mbArmExtend = false;
            }

            if (mrGrabTimer > 1f)
            {
                IncrementGrabState();
            }

        }

        // Set directly instead of via IncrementGrabState, so the timer is not reset and mStatus
        // keeps the previous state's text.
        if (meGrabState == eGrabState.eReturning)
        {
            if (mrRotateTime <= 0)
            {
                meGrabState = eGrabState.eRest;
            }
        }
        // Added after the checks, so a state entered this frame is first tested next frame with
        // one frame's time.
        mrGrabTimer += Time.deltaTime;
    }

    /// <summary>
    /// Besides advancing and resetting the timer, this starts a 2-second swivel on entering
    /// eSpinToDrop or eCollectedSpinningToRest.
    /// </summary>
    void IncrementGrabState()
    {
        meGrabState++;
        if (meGrabState == eGrabState.eNumStates)
        {
            meGrabState = eGrabState.eRest;
        }
        mrGrabTimer = 0;

        mStatus = "State : " + meGrabState.ToString() + "(" + mnUpdates + ")";

        if (meGrabState == eGrabState.eSpinToDrop)
        {
            mrRotateTime = 2;
        }

        if (meGrabState == eGrabState.eCollectedSpinningToRest)
        {
            mrRotateTime = 2;
        }
    }

    /// <summary>
    /// Cycles 0, Iron, Coal, Copper, Tin, Lithium, Gold, Nickel, Titanium, Crystal, BioMass, then
    /// back to 0; any other value matches no branch and stays as it is.
    /// </summary>
    public void CycleRecipe()
    {
        if (mOreCollectionType == 0)
        {
            mOreCollectionType = eCubeTypes.OreIron;
            return;
        }
        if (mOreCollectionType == eCubeTypes.OreIron)
        {
            mOreCollectionType = eCubeTypes.OreCoal;
            return;
        }
        if (mOreCollectionType == eCubeTypes.OreCoal)
        {
            mOreCollectionType = eCubeTypes.OreCopper;
            return;
        }
        if (mOreCollectionType == eCubeTypes.OreCopper)
        {
            mOreCollectionType = eCubeTypes.OreTin;
            return;
        }
        if (mOreCollectionType == eCubeTypes.OreTin)
        {
            mOreCollectionType = eCubeTypes.OreLithium;
            return;
        }
        if (mOreCollectionType == eCubeTypes.OreLithium)
        {
            mOreCollectionType = eCubeTypes.OreGold;
            return;
        }
        if (mOreCollectionType == eCubeTypes.OreGold)
        {
            mOreCollectionType = eCubeTypes.OreNickel;
            return;
        }
        if (mOreCollectionType == eCubeTypes.OreNickel)
        {
            mOreCollectionType = eCubeTypes.OreTitanium;
            return;
        }
        if (mOreCollectionType == eCubeTypes.OreTitanium)
        {
            mOreCollectionType = eCubeTypes.OreCrystal;
            return;
        }
        if (mOreCollectionType == eCubeTypes.OreCrystal)
        {
            mOreCollectionType = eCubeTypes.OreBioMass;
            return;
        }
        if (mOreCollectionType == eCubeTypes.OreBioMass)
        {
            mOreCollectionType = 0;            
            return;
        }
    }

    /// <summary>
    /// Any state other than eRest or eDroppingOff, such as an animation cut short by unlinking,
    /// collapses to eDroppingOff if a cube is held, else to eRest.
    /// </summary>
    void DoRemoteLGFPSim()
    {
        mStatus = meGrabState.ToString();
        if (meGrabState == eGrabState.eRest)
        {
            // Check to see if we are carrying an item
            if (mCurrentOreCarryType != 0)
            {
                meGrabState = eGrabState.eDroppingOff;
                return;
            }

            // Check for wait delay
            if (mrLFGPDelay > 0)
            {
                mrLFGPDelay -= LowFrequencyThread.mrPreviousUpdateTimeStep;
                return;
            }

            // Check for collection now!
            mSourceConveyor = CheckCollectionHopper();
            if (mSourceConveyor == null)
            {
                return;
            }
            // Ok so we need to check what conveyor has
            if (mSourceConveyor.mCarriedCube == 0)
            {
                mStatus = "Conveyor Empty";
                // Empty. do nothing
                return;
            }
            // With the collection type at 0, any non-empty conveyor fails this test, so nothing is
            // collected.
            if (mSourceConveyor.mCarriedCube != mOreCollectionType)
            {
                mStatus = "Wrong Type";
                // Wrong cube!
                return;
            }
            mCurrentOreCarryType = mSourceConveyor.mCarriedCube;
            mCurrentCarryValue = mSourceConveyor.mCarriedValue;
            // The type and value are copied before removal so the cube survives in the arm.
            mSourceConveyor.RemoveCube();

            // Wait a few seconds
            mrLFGPDelay = 4f;

            meGrabState = eGrabState.eDroppingOff;
            
        }
        else if (meGrabState == eGrabState.eDroppingOff)
        {
            if (mCurrentOreCarryType == 0)
            {
                meGrabState = eGrabState.eRest;
                return;
            }

            // Wait a few seconds before attempting delivery
            if (mrLFGPDelay > 0)
            {
                mrLFGPDelay -= LowFrequencyThread.mrPreviousUpdateTimeStep;
                return;
            }

            // Attempt Deliver
            mDestConveyor = CheckReceivingConveyor();

            if (mDestConveyor == null)
            {
                // Nobody to drop off at
                return;
            }

            // Delivers only to an empty conveyor; otherwise the cube stays held and delivery is
            // retried on each later update.
            if (mDestConveyor.mCarriedCube == 0)
            {
                mDestConveyor.AddCube(mCurrentOreCarryType, mCurrentCarryValue, 1.0f);
                mCurrentOreCarryType = 0;
                meGrabState = eGrabState.eRest;
                mrLFGPDelay = 4f;
            }
            else
            {
                // Conveyor is full. Wait for next few seconds.
            }

        }
        else
        {
            // We are undoing ourselves
            if (mCurrentOreCarryType == 0)
            {
                meGrabState = eGrabState.eRest;
                return;
            }
            meGrabState = eGrabState.eDroppingOff;
        }
    }


    /// <summary>
    /// LowFrequencyUpdate calls this only once the source's mrCarryTimer is 0.5 or less; the cube
    /// type is not rechecked here, only in DoLFGPRest.
    /// </summary>
    void MovingToCollect()
    {
        // This function logic is based on the finishing animation which takes a second.
        if (mrGrabTimer > 1.25f)
        {
            mCurrentOreCarryType = mSourceConveyor.mCarriedCube;
            mCurrentCarryValue = mSourceConveyor.mCarriedValue;

            if (mCurrentOreCarryType != 0 && mSourceConveyor.mrCarryTimer <= 0.5f)
            {
                // Clearing the lock lets the source conveyor move again once the cube is gone.
                mSourceConveyor.mrLockTimer = 0;
                mSourceConveyor.RemoveCube();
                mbCarriedCubeNeedsConfiguring = true;
                IncrementGrabState();
            }
            else
            {
                // Failed to collect. Try again?
                meGrabState = eGrabState.eRest;
            }
        }
        else
        {
            mSourceConveyor.mrLockTimer = 1f;
        }
    }

    /// <summary>
    /// Refreshes both conveyors every low-frequency update; the arm starts only when both exist,
    /// the source has a finished cube of the right type and no robot lock is active.
    /// </summary>
    void DoLFGPRest()
    {

        mSourceConveyor = CheckCollectionHopper();
        mDestConveyor = CheckReceivingConveyor();
        mbConveyorHadWrongType = false;

        if (mbHasConveyorToDeliverTo && mbHasConveyorToCollectFrom)
        {
            if (mSourceConveyor == null)
            {
                UnityEngine.Debug.Log("Error, MK1 Robot missing source conveyor!");
                return;
            }
            if (mDestConveyor == null)
            {
                UnityEngine.Debug.Log("Error, MK1 Robot missing dest conveyor!");
                return;
            }

            if (mSourceConveyor.mrCarryTimer < 0.5f)
            {
                // Check that our source conveyor isn't in the middle of carrying a cube to us.
                return;
            }
            
            if (mSourceConveyor.mrRobotLockTimer > 0)
            {
                mStatus = "Waiting on LockTimer!";
                // This conveyor is not ready to convey
                return;
            }

            if (mSourceConveyor.mCarriedCube == mOreCollectionType)
            {
                mbConveyorHadWrongType = false;
                // At exactly 0.5 the earlier < 0.5 test passes but this one fails, so the status
                // becomes "Waiting on ConveyorCarry!".
                if (mSourceConveyor.mrCarryTimer > 0.5)
                {
                    // Locking both timers for 1 second holds the cube in place while the arm
                    // reaches for it.
                    mSourceConveyor.mrLockTimer = 1.0f;
                    mSourceConveyor.mrRobotLockTimer = 1.0f;
                    IncrementGrabState();
                }
                else
                {
                    mStatus = "Waiting on ConveyorCarry!";
                }
            }
            else
            {
                mbConveyorHadWrongType = true;
                mStatus = "Conveyor has wrong type!";
            }   
        }
        else
        {
            mStatus = "To : " + mbHasConveyorToCollectFrom + ". From:" + mbHasConveyorToDeliverTo;
        }
    }

    /// <summary>
    /// Waits for the destination's mbReadyToConvey, then locks it for 1.5 seconds and advances to
    /// eDroppingOff; with nothing held it advances without locking.
    /// </summary>
    void UpdateMoveToDrop()
    {       
        if (mDestConveyor == null)
        {
            UnityEngine.Debug.LogWarning("Destination conveyor has gone null! What do we do? Put the cube back where we found it?!");            
            return;
        }


        if (!mDestConveyor.mbReadyToConvey)
        {            
            // This conveyor is not ready to convey
            return;
        }

        if (mCurrentOreCarryType == 0)
        {
            UnityEngine.Debug.Log("Arm is not carrying anything!");
            mCurrentOreCarryType = 0;
            IncrementGrabState();
            mbCarriedCubeNeedsConfiguring = true;
            return;
        }

        mDestConveyor.mrLockTimer = 1.5f;
        IncrementGrabState();
    }

    /// <summary>
    /// Renews the 1.5-second lock on each call; after 1.5 seconds in the state it adds the cube,
    /// clears the lock and empties the hand. A null destination just waits until UpdateGrabState's
    /// 60-second timeout moves on.
    /// </summary>
    void UpdateDroppingOff()
    {
        if (mDestConveyor == null)
        {
            return;
        }

        mDestConveyor.mrLockTimer = 1.5f;

        if (mrGrabTimer > 1.5f)
        {
            mDestConveyor.AddCube(mCurrentOreCarryType, mCurrentCarryValue, 0.5f);
            mDestConveyor.mrLockTimer = 0;
            mCurrentOreCarryType = 0;
            IncrementGrabState();
            mbCarriedCubeNeedsConfiguring = true;
        }
    }

    /// <summary>
    /// The ifs are sequential, so when UpdateMoveToDrop advances to eDroppingOff, UpdateDroppingOff
    /// runs in the same call, renews the lock and waits because the timer was just reset.
    /// </summary>
    public override void LowFrequencyUpdate()
    {
        if (!mbLinkedToGO)
        {
            DoRemoteLGFPSim();
            return;
        }
        if (meGrabState == eGrabState.eRest)
        {
            DoLFGPRest();
            return;
        }


        if (meGrabState == eGrabState.eMovingToCollect)
        {
            // While the source is still carrying, both locks are kept at 1.5 seconds and
            // collection waits.
            if (mSourceConveyor.mrCarryTimer > 0.5)
            {
                mSourceConveyor.mrLockTimer = 1.5f;
                mSourceConveyor.mrRobotLockTimer = 1.5f;
                return;
            }
            MovingToCollect();
        }

        if (meGrabState == eGrabState.eMoveToDrop)
        {
            // can we drop off?
            UpdateMoveToDrop();
        }

        if (meGrabState == eGrabState.eDroppingOff)
        {
            UpdateDroppingOff();
        }
    }

    /// <summary>
    /// The int cast truncates each component toward zero; for a facing of (0,0,1) this checks z-1.
    /// </summary>
    ConveyorEntity CheckReceivingConveyor()
    {
        // Cleared first so every failing path leaves the flag false.
        mbHasConveyorToDeliverTo = false;
        long x = mnX;
        long y = mnY;
        long z = mnZ;

        x += (int)(-mForwards.x);
        y += (int)(-mForwards.y);
        z += (int)(-mForwards.z);
        // A segment that isn't available gives null, and the flag stays false.
        Segment s = AttemptGetSegment(x, y, z);
        if (s == null)
        {
            return null;
        }
        ushort cube = s.GetCube(x, y, z);
        // Requires both a conveyor cube in the cell and a conveyor entity fetched there.
        if (cube == eCubeTypes.Conveyor)
        {
            // Find our Conveyor
            ConveyorEntity conveyor = (ConveyorEntity)s.FetchEntity(eSegmentEntity.Conveyor, x, y, z);
            if (conveyor != null)
            {
                mbHasConveyorToDeliverTo = true;
                return conveyor;
            }
        }
        return null;
    }

    /// <summary>
    /// Same lookup as CheckReceivingConveyor but one cell along +mForwards, setting
    /// mbHasConveyorToCollectFrom.
    /// </summary>
    ConveyorEntity CheckCollectionHopper()
    {
        mbHasConveyorToCollectFrom = false;
        long x = mnX;
        long y = mnY;
        long z = mnZ;
        x += (int)mForwards.x;
        y += (int)mForwards.y;
        z += (int)mForwards.z;
        Segment s = AttemptGetSegment(x, y, z);
        if (s == null)
        {
            return null;
        }
        ushort cube = s.GetCube(x, y, z);
        if (cube == eCubeTypes.Conveyor)
        {
            // Find our Conveyor
            ConveyorEntity conveyor = (ConveyorEntity)s.FetchEntity(eSegmentEntity.Conveyor, x, y, z);
            if (conveyor != null)
            {
                mbHasConveyorToCollectFrom = true;
                return conveyor;
            }
        }
        return null;
    }

    public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
    {
        HolobaseEntityCreationParameters hecp = new HolobaseEntityCreationParameters(this);
        // The holobase shows this machine as the holobase's preview cube colored orange.
        HolobaseVisualisationParameters p_mesh = hecp.AddVisualisation(holobase.mPreviewCube);
        p_mesh.Color = holobase.ColOrange;
        return holobase.CreateHolobaseEntity(hecp);
    }
}
