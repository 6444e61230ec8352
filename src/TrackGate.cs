/*
 * Runs a track gate block that links itself to other track nodes along one straight line in each
 * direction. LowFrequencyUpdate drives a small state machine. A search state tests one block per
 * update along the gate's axis until it finds a gate, point or terminus, hits a solid block or
 * runs out of range. Idle then waits on mrIdleTimer and alternates the direction of the next
 * search. A found node becomes a TrackSection shared with that node through RegisterConnection,
 * and track networks are adopted or merged. Rotation and connection changes set mbGameObjectDirty,
 * which UnityUpdate consumes to redraw the ring and beams.
 */
using UnityEngine;
using System;
using System.IO;

public class TrackGate : MachineEntity, TrackNode
{
    /// <summary>
    /// Loading has no branch in LowFrequencyUpdate, so a gate in that state does nothing on its
    /// updates.
    /// </summary>
    public enum State
    {
        SearchingForward, //Trying to connect forwards
        SearchingBackward, //Trying to connect backwards
        Idle, //Waiting
        Loading, //Created from network, not finished yet, no nodes found yet
    }
    /// <summary>
    /// Per-side beam display state; UpdateBeamObjects turns each value into a laser visibility,
    /// length and material.
    /// </summary>
    public enum TrackBeamState
    {
        Unconnected, //Targeting another track piece
        Connected, //Connected to another track piece
        Hidden, //Penetrating an obstacle or not targetting anything
    }
    /// <summary>
    /// Outcome of the latest search, kept in mLastSearchResult; UpdateIdle resets it to None when a
    /// new search starts.
    /// </summary>
    public enum SearchResult
    {
        None,
        FoundNode,
        HitObstacle,
        ReachedMaxDistance,
    }

    public State mState;
    /// <summary>
    /// Direction of the previous idle-triggered search; UpdateIdle starts the opposite one next, so
    /// from the initial Idle value the first search goes forward.
    /// </summary>
    public State mLastSearchState = State.Idle;
    /// <summary>
    /// True when the gate points diagonally between mBaseForwards and mBaseRight; two 45-degree
    /// turns in one direction make one block rotation through Rotate.
    /// </summary>
    public bool mbTurned45Degrees;

    /// <summary>
    /// Hidden on a side means another node created the section there, so this gate draws no beam on
    /// that side and its search there only idles.
    /// </summary>
    public TrackBeamState mForwardState;
    public TrackBeamState mBackwardState;

    /// <summary>
    /// Entities at the far end of each side; null means that side is free for CanConnect and
    /// RegisterConnection.
    /// </summary>
    public MachineEntity mForwardConnection;
    public MachineEntity mBackwardConnection;

    /// <summary>
    /// Section objects for each side, shared by reference with the node at the other end;
    /// RemoveConnection matches on them.
    /// </summary>
    public TrackSection mForwardSection;
    public TrackSection mBackwardSection;

    /// <summary>
    /// Network this gate belongs to; it can be null until a connected node supplies one.
    /// </summary>
    public TrackNetwork mTrackNetwork;
    public TrackStation mConnectedStation;

    /// <summary>
    /// Longest straight search, in block steps along one axis.
    /// </summary>
    public const float MAX_CONNECT_LENGTH = 16f;
    /// <summary>
    /// Evaluates to Floor(11.31...) = 11 diagonal steps; each step moves one block along both
    /// forward and right, so 11 steps span about 15.6 blocks.
    /// </summary>
    public static float MAX_CONNECT_DIAGONAL = Mathf.Floor(Mathf.Sqrt(128));
    /// <summary>
    /// Blocks tested per LowFrequencyUpdate; at 1, a straight search can take up to 16 updates to
    /// exhaust its range.
    /// </summary>
    public const int BLOCK_CHECKS_PER_UPDATE = 1;
    /// <summary>
    /// Idle wait after a failed search or a newly added section, counted down by the low-frequency
    /// time step.
    /// </summary>
    public const float UNCONNECTED_SEARCH_INTERVAL = 1.0f;
    /// <summary>
    /// Longer idle wait, used once a side holds a section and the search found nothing new to add.
    /// </summary>
    public const float CONNECTED_SEARCH_INTERVAL = 10.0f;
    /// <summary>
    /// Dot-product threshold that decides whether a neighbour lies on the forward or backward side;
    /// TrackPoint reuses it for opposite-direction tests.
    /// </summary>
    public const float DOT45DEGREES = 0.69710684f;

    /// <summary>
    /// Block-aligned axes taken from the orientation flags and rounded, so integer stepping lands
    /// on exact blocks.
    /// </summary>
    public Vector3 mBaseForwards;
    public Vector3 mBaseRight;
    /// <summary>
    /// Facing that includes the optional 45-degree turn; it only classifies which side an incoming
    /// node is on, while searches step along the base axes.
    /// </summary>
    public Vector3 mGateForwards;
    public Vector3 mUp;

    /// <summary>
    /// Remaining idle time; UpdateIdle starts the next search when it reaches zero or below.
    /// </summary>
    public float mrIdleTimer;

    /// <summary>
    /// Block steps from the gate for the next test; reset to 1 whenever a search starts.
    /// </summary>
    public int mnCheckDistance;

    public SearchResult mLastSearchResult = SearchResult.None;


    /// <summary>
    /// Last tested block position, kept so PlaceTestObject can mark it.
    /// </summary>
    long debugX, debugY, debugZ;

    /// <summary>
    /// Set once the wrapper's game object has been found; DropGameObject clears it so the next
    /// spawn relinks.
    /// </summary>
    bool mbLinkedToGO;
    TrackGateScript mTrackGateScript;
    /// <summary>
    /// Set by any change that affects visuals; UnityUpdate clears it after redrawing.
    /// </summary>
    bool mbGameObjectDirty;

    /// <summary>
    /// Starts Idle with a zero timer, so the first UpdateIdle call begins a forward search straight
    /// away.
    /// </summary>
    public TrackGate(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool fromNetwork)
        : base(eSegmentEntity.TrackGate, SpawnableObjectEnum.TrackGate, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;

        Quaternion rot = SegmentCustomRenderer.GetRotationQuaternion(flags);
        mBaseForwards = rot * Vector3.forward;
        mBaseForwards.Normalize();
        mBaseRight = rot * Vector3.right;
        mBaseRight.Normalize();
        mUp = rot * Vector3.up;
        mUp.Normalize();

        // Quaternion rotation leaves small float errors, such as 0.9999 instead of 1. Without
        // rounding, the long casts in the search would truncate 3 * 0.9999 to 2 and test the wrong
        // block.
        RoundDirectionVectors();

        mGateForwards = mBaseForwards;

        mState = State.Idle;
    }

    public bool IsPoint()
    {
        return false;
    }

    public bool IsTerminus()
    {
        return false;
    }

    /// <summary>
    /// Checks whether machine may attach on the side it lies on. The unit vector to it, dotted with
    /// mGateForwards, must be at least DOT45DEGREES for the forward side or at most minus that for
    /// the backward side, and that side must be empty; anything in between is refused. Example: a
    /// node 5 blocks straight ahead gives a dot of 1 and is accepted if mForwardConnection is null.
    /// </summary>
    public bool CanConnect(MachineEntity machine)
    {
        if(machine == this)
            return false;
        Vector3 worldUp = new Vector3((float)(machine.mnX - mnX), (float)(machine.mnY - mnY), (float)(machine.mnZ - mnZ));
        worldUp.Normalize();
        float f_f = Vector3.Dot(mGateForwards, worldUp);
        if(f_f >= DOT45DEGREES) //45 degrees +/counter? Max is 45 degrees from straight so this should be ok
        {
            if (mForwardConnection != null)
                return false;
            return true;
        }
        if(f_f <= -DOT45DEGREES)
        {
            if (mBackwardConnection != null)
                return false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Called by the node that built the section. It classifies the side the same way as
    /// CanConnect, stores the connection and marks that side Hidden, so this gate leaves the beam
    /// to the caller. Returns false if that side is already taken.
    /// </summary>
    public bool RegisterConnection(MachineEntity machine, TrackSection section)
    {
        Vector3 worldUp = new Vector3((float)(machine.mnX - mnX), (float)(machine.mnY - mnY), (float)(machine.mnZ - mnZ));
        worldUp.Normalize();
        float f_f = Vector3.Dot(mGateForwards, worldUp);
        if(f_f >= DOT45DEGREES) //45 degrees +/counter? Max is 45 degrees from straight so this should be ok
        {
            if (mForwardConnection != null)
                return false;
            if (mState == State.SearchingForward)
            {
                //we were searching forward, stop and wait briefly now that something connected to us
                mrIdleTimer = UNCONNECTED_SEARCH_INTERVAL;
                mState = State.Idle;
            }
            mForwardConnection = machine;
            mForwardSection = section;
            mForwardState = TrackBeamState.Hidden;

        }
        if(f_f <= -DOT45DEGREES)
        {
            if (mBackwardConnection != null)
                return false;
            mBackwardConnection = machine;
            mBackwardSection = section;
            mBackwardState = TrackBeamState.Hidden;
        }
        // Links the forward and backward sections to each other once both exist, so a train can
        // pass straight through the gate.
        UpdateSectionConnections();
        mbGameObjectDirty = true;

        return true;
    }

    /// <summary>
    /// Called by the other node when it cancels a shared section. Clears whichever side holds that
    /// exact section object and leaves both connections alone if neither matches.
    /// </summary>
    public void RemoveConnection(TrackSection oldSection)
    {
        if(oldSection == mForwardSection)
        {
            mForwardConnection = null;
            mForwardSection = null;
            mForwardState = TrackBeamState.Unconnected;
        }
        else if(oldSection == mBackwardSection)
        {
            mBackwardConnection = null;
            mBackwardSection = null;
            mBackwardState = TrackBeamState.Unconnected;
        }
        mbGameObjectDirty = true;
    }

    public TrackNetwork GetNetwork()
    {
        return mTrackNetwork;
    }

    public void SetNetwork(TrackNetwork network)
    {
        mTrackNetwork = network;
    }

    public TrackStation GetStation()
    {
        return mConnectedStation;
    }

    public void SetStation(TrackStation station)
    {
        mConnectedStation = station;
    }

    public void GetCoords(out long x, out long y, out long z)
    {
        x = mnX;
        y = mnY;
        z = mnZ;
    }

    /// <summary>
    /// Adds each section to the other's access list, checking Contains first to avoid duplicates;
    /// does nothing while either side is empty.
    /// </summary>
    void UpdateSectionConnections()
    {
        if (mForwardSection == null || mBackwardSection == null)
            return;
        if (!mForwardSection.mConnectedSections.Contains(mBackwardSection))
            mForwardSection.mConnectedSections.Add(mBackwardSection);
        if (!mBackwardSection.mConnectedSections.Contains(mForwardSection))
            mBackwardSection.mConnectedSections.Add(mForwardSection);
    }

    void RoundDirectionVectors()
    {
        mBaseForwards.x = Mathf.Round(mBaseForwards.x);
        mBaseForwards.y = Mathf.Round(mBaseForwards.y);
        mBaseForwards.z = Mathf.Round(mBaseForwards.z);
        mBaseRight.x = Mathf.Round(mBaseRight.x);
        mBaseRight.y = Mathf.Round(mBaseRight.y);
        mBaseRight.z = Mathf.Round(mBaseRight.z);
        mUp.x = Mathf.Round(mUp.x);
        mUp.y = Mathf.Round(mUp.y);
        mUp.z = Mathf.Round(mUp.z);
    }

    /// <summary>
    /// The first clockwise call only sets the 45-degree flag; the second clears it and rotates the
    /// block 90 degrees through Rotate, giving 45-degree steps overall.
    /// </summary>
    public void RotateClockWise()
    {
        Debug.Log("Rotate TrackGate clockwise");
        if(!mbTurned45Degrees)
        {
            mbTurned45Degrees = true;
        }
        else
        {
            mbTurned45Degrees = false;
            Rotate(true);
        }
        HandleRotated();
    }

    /// <summary>
    /// Mirror of RotateClockWise: from an unturned state it turns the block counter-clockwise and
    /// sets the flag, so the net change is minus 45 degrees.
    /// </summary>
    public void RotateCounterClockWise()
    {
        Debug.Log("Rotate TrackGate counter clockwise");
        if (mbTurned45Degrees)
        {
            mbTurned45Degrees = false;
        }
        else
        {
            mbTurned45Degrees = true;
            Rotate(false);
        }
        HandleRotated();
    }

    /// <summary>
    /// Runs when the block's orientation flags change, including the change requested by Rotate. It
    /// recomputes and rounds the base axes before HandleRotated applies the 45-degree flag.
    /// </summary>
    public override void OnUpdateRotation(byte newFlags)
    {
        base.OnUpdateRotation(newFlags);
        Quaternion rot = SegmentCustomRenderer.GetRotationQuaternion(newFlags);
        mBaseForwards = rot * Vector3.forward;
        mBaseForwards.Normalize();
        mBaseRight = rot * Vector3.right;
        mBaseRight.Normalize();
        mUp = rot * Vector3.up;
        mUp.Normalize();

        RoundDirectionVectors();

        HandleRotated();
    }


    /// <summary>
    /// Any rotation cancels both sections so the gate rebuilds its links along the new facing, then
    /// restarts with a forward search from the adjacent block.
    /// </summary>
    void HandleRotated()
    {
        if (mbTurned45Degrees)
        {
            // Turns the base facing 45 degrees about the gate's own up axis rather than world up.
            mGateForwards = Quaternion.AngleAxis(45, mUp) * mBaseForwards;
        }
        else
        {
            mGateForwards = mBaseForwards;
        }



        if(mForwardConnection != null)
        {
            CancelForwardConnection();
        }
        if(mBackwardConnection != null)
        {
            CancelBackwardConnection();
        }


        mState = State.SearchingForward;
        mnCheckDistance = 1;

        mbGameObjectDirty = true;
    }

    /// <summary>
    /// Asks the world to rotate the block instead of changing the axes here; the new axes arrive
    /// later through OnUpdateRotation.
    /// </summary>
    void Rotate(bool CW)
    {
        //rotate this track gate expecting the segment to inform us of update later
        byte orientation = mFlags;
        if ((orientation & 0x3F) == 0) //can't extract 45deg turns
            orientation |= 1; //just fix it
        orientation = CubeHelper.RotateFlags(orientation, CW);

        WorldScript.instance.BuildRotateFromEntity(mSegment, mnX, mnY, mnZ, mCube, mValue, orientation);
    }


    /// <summary>
    /// Nothing is persisted, so links are found again by searching after a load.
    /// </summary>
    public override bool ShouldSave()
    {
        return false;
    }

    public override void Write(BinaryWriter writer)
    {
    }

    /// <summary>
    /// Rebuilds the facing from the current flags and restarts the search; no stored data is read.
    /// </summary>
    public override void Read(BinaryReader reader, int entityVersion)
    {
        HandleRotated();
    }

    public override void SpawnGameObject()
    {
        base.SpawnGameObject();
        // Marks the visuals dirty so the new object gets the current ring rotation and beams.
        mbGameObjectDirty = true;
    }

    public override void DropGameObject()
    {
        base.DropGameObject();
        mbLinkedToGO = false;
        mTrackGateScript = null;
    }


    /// <summary>
    /// Links to the spawned game object on the first update after it exists, then redraws only when
    /// mbGameObjectDirty is set.
    /// </summary>
    public override void UnityUpdate()
    {
        if (!mbLinkedToGO)
        {
            // Returns until the wrapper has a game object; the error logs below do not stop the
            // linking.
            if (mWrapper == null || !mWrapper.mbHasGameObject)
                return;
            if (mWrapper.mGameObjectList == null)
                Debug.LogError("TrackGate missing game object #0?");
            if (mWrapper.mGameObjectList[0].gameObject == null)
                Debug.LogError("TrackGate missing game object #0 (GO)?");
            mbLinkedToGO = true;
            FindGameObjects();
        }

        if (mbGameObjectDirty)
        {
            mbGameObjectDirty = false;

            float rotOffset = 0.0f;
            if (mbTurned45Degrees)
                rotOffset = 45.0f;

            // The outer ring shows the 45-degree turn as a local rotation about its forward axis.
            mTrackGateScript.OuterRing.transform.localRotation = Quaternion.AngleAxis(rotOffset, Vector3.forward);
            UpdateBeamObjects();
        }
    }

    /// <summary>
    /// Debug helper that marks the block a search tested last, converted to a Unity position for
    /// the local player.
    /// </summary>
    public void PlaceTestObject()
    {
        //turn our current coords into unity position so we can place the test object
        long x = debugX;
        long y = debugY;
        long z = debugZ;
        Vector3 v = WorldScript.mLocalPlayer.mFrustrum.GetCoordsToUnity(x, y, z);
        WorldScript.instance.SetTestObject(v + WorldHelper.DefaultBlockOffset);
    }

    /// <summary>
    /// Sets each side's laser from its beam state. Hidden turns the laser and impact off.
    /// Unconnected draws a full-range targeting beam of MAX_CONNECT_LENGTH. Connected draws the
    /// section length with the connected material, or the powered material when the network is
    /// Powered. Example: a connected section 4.24 long scales the laser to 4.24 along x and puts
    /// the impact 4.24 units out.
    /// </summary>
    void UpdateBeamObjects()
    {
        Material m = mTrackGateScript.targettingBeam;
        float beamLength = 1;

        if(mForwardState == TrackBeamState.Hidden)
        {
            mTrackGateScript.ForwardLaser.SetActive(false);
            mTrackGateScript.ForwardLaserImpact.SetActive(false);
        }
        else
        {
            mTrackGateScript.ForwardLaser.SetActive(true);
            if (mForwardState == TrackBeamState.Unconnected)
            {
                m = mTrackGateScript.targettingBeam;
                beamLength = MAX_CONNECT_LENGTH;
            }
            else if(mForwardState == TrackBeamState.Connected)
            {
                beamLength = mForwardSection.mLength;
                m = mTrackGateScript.connectedBeam;
                if(mTrackNetwork != null && mTrackNetwork.mConnectionState == TrackNetwork.ConnectionState.Powered)
                {
                    beamLength = mForwardSection.mLength;
                    m = mTrackGateScript.poweredBeam;
                }
            }

            mTrackGateScript.ForwardBeam1.material = m;
            mTrackGateScript.ForwardBeam2.material = m;
            mTrackGateScript.ForwardLaser.transform.localScale = new Vector3(beamLength, 1f, 1f);
            mTrackGateScript.ForwardLaserImpact.SetActive(true);
            Transform impactTransform = mTrackGateScript.ForwardLaserImpact.transform;
            Vector3 f = impactTransform.forward;
            // Places the impact marker at the beam's end, the beam length out from the laser along its facing.
            impactTransform.position = mTrackGateScript.ForwardLaser.transform.position + beamLength * f;
        }

        // Same rules as the forward side; m and beamLength are reassigned in both non-Hidden
        // cases, so nothing carries over from the forward branch.
        if (mBackwardState == TrackBeamState.Hidden)
        {
            mTrackGateScript.BackwardLaser.SetActive(false);
            mTrackGateScript.BackwardLaserImpact.SetActive(false);
        }
        else
        {
            mTrackGateScript.BackwardLaser.SetActive(true);
            if (mBackwardState == TrackBeamState.Unconnected)
            {
                m = mTrackGateScript.targettingBeam;
                beamLength = MAX_CONNECT_LENGTH;
            }
            else if (mBackwardState == TrackBeamState.Connected)
            {
                beamLength = mBackwardSection.mLength;
                m = mTrackGateScript.connectedBeam;
                if (mTrackNetwork != null && mTrackNetwork.mConnectionState == TrackNetwork.ConnectionState.Powered)
                {
                    beamLength = mBackwardSection.mLength;
                    m = mTrackGateScript.poweredBeam;
                }
            }
            mTrackGateScript.BackwardBeam1.material = m;
            mTrackGateScript.BackwardBeam2.material = m;
            mTrackGateScript.BackwardLaser.transform.localScale = new Vector3(beamLength, 1f, 1f);

            mTrackGateScript.BackwardLaserImpact.SetActive(true);
            Transform impactTransform = mTrackGateScript.BackwardLaserImpact.transform;
            Vector3 f = impactTransform.forward;
            impactTransform.position = mTrackGateScript.BackwardLaser.transform.position + beamLength * f;
        }
    }

    void FindGameObjects()
    {
        // Takes the TrackGateScript from the first game object in the wrapper list;
        // UpdateBeamObjects reads all laser objects and materials from it.
        mTrackGateScript = mWrapper.mGameObjectList[0].GetComponent<TrackGateScript>();
    }

    /// <summary>
    /// Cancels both sections first, so the far nodes and the network drop them before the entity
    /// goes away.
    /// </summary>
    public override void OnDelete()
    {
        if (mForwardConnection != null)
            CancelForwardConnection();
        if (mBackwardConnection != null)
            CancelBackwardConnection();
        base.OnDelete();
    }


    public override void LowFrequencyUpdate()
    {
        if (mState == State.SearchingForward)
            UpdateSearchForward();
        else if (mState == State.SearchingBackward)
            UpdateSearchBackward();
        else if (mState == State.Idle)
            UpdateIdle();
    }

    /// <summary>
    /// Tests one block per call, mnCheckDistance steps ahead. It then connects, stops at an
    /// obstacle, stops at maximum range, or advances one step for the next call. If a forward
    /// connection exists and is Hidden, the other node owns it, so the gate just idles for the long
    /// interval.
    /// </summary>
    void UpdateSearchForward()
    {
        if(mForwardConnection != null)
        {
            if(mForwardState == TrackBeamState.Hidden)
            {
                mrIdleTimer = CONNECTED_SEARCH_INTERVAL;
                mState = State.Idle;
                return;
            }
        }
        Vector3 worldVector = Vector3.zero;
        for (int i = 0; i < BLOCK_CHECKS_PER_UPDATE; i++)
        {
            // Example: with the gate facing +z and right +x, a turned gate at distance 3 tests
            // offset (3, 0, 3); unturned, it tests (0, 0, 3).
            worldVector = mnCheckDistance * mBaseForwards;
            if (mbTurned45Degrees)
            {
                worldVector += mnCheckDistance * mBaseRight;
            }
            long checkX = mnX + (long)(worldVector.x);
            long checkY = mnY + (long)(worldVector.y);
            long checkZ = mnZ + (long)(worldVector.z);
            
            debugX = checkX;
            debugY = checkY;
            debugZ = checkZ;
            
            // An unloaded segment ends this call without advancing, so the same block is tested
            // again next update.
            Segment segment = AttemptGetSegment(checkX, checkY, checkZ);
            if (segment == null)
                return;

            ushort cube = segment.GetCube(checkX, checkY, checkZ);
            // Any gate, point or terminus stops the search, even when ConnectForward declines to
            // link to it.
            if(cube == eCubeTypes.TrackGate || cube == eCubeTypes.TrackPoint || cube == eCubeTypes.TrackTerminus)
            {
                //we found a gate, point or terminus, connect to it
                bool tracksAdded = ConnectForward(segment, checkX, checkY, checkZ, cube);
                mLastSearchResult = SearchResult.FoundNode;
                if (mBackwardConnection == null) //always try to connect backwards if nothing is there
                {
                    //search for backwards connection
                    mState = State.SearchingBackward;
                    mnCheckDistance = 1;
                }
                else if (tracksAdded)//if the segment backwards hasn't connected yet, but ahead has, our network has changed and we should check for trains etc
                    //also when we're trying to connect 2 positions that already connect, don't go in an infinite loop of search->find->search...
                {
                    mrIdleTimer = UNCONNECTED_SEARCH_INTERVAL;
                    mState = State.Idle;
                }
                else
                {
                    mrIdleTimer = CONNECTED_SEARCH_INTERVAL; //idle much longer now, we're connected and can't connect to something else that's empty
                    mState = State.Idle;
                }
                break;
            }
            // An impassable block ends the search and also cancels any forward section the gate
            // already holds.
            if (!CubeHelper.IsTypeConsideredPassable(cube))
            {
                //once we encounter a solid block we stop and go back to idle
                mState = State.Idle; //wait some time before trying again
                mrIdleTimer = UNCONNECTED_SEARCH_INTERVAL;
                mLastSearchResult = SearchResult.HitObstacle;
                if(mForwardConnection != null)
                {
                    CancelForwardConnection();
                }
                break;

            }
            // Example: an unturned gate gives up after testing distance 16, when the count reaches
            // 17.
            mnCheckDistance++;
            // Distance is counted in steps, so a turned gate stops at the shorter diagonal count.
            if(mnCheckDistance > (mbTurned45Degrees ? MAX_CONNECT_DIAGONAL : MAX_CONNECT_LENGTH))
            {
                mState = State.Idle; //wait some time before trying again
                mrIdleTimer = UNCONNECTED_SEARCH_INTERVAL;
                mLastSearchResult = SearchResult.ReachedMaxDistance;
                if (mForwardConnection != null)
                {
                    CancelForwardConnection();
                }
                break;
            }
        }
    }

    /// <summary>
    /// Clears this side, tells the node at the other end to drop the section, then removes it from
    /// the network. Callers check mForwardConnection first, because a null section would fail here.
    /// </summary>
    void CancelForwardConnection()
    {
        TrackSection oldSection = mForwardSection;
        mForwardConnection = null;
        mForwardSection = null;
        mForwardState = TrackBeamState.Unconnected;
        // The section may have been built by either end, so the far node is whichever of mStart
        // and mEnd is not this gate.
        if (oldSection.mStart == this)
            oldSection.mEnd.RemoveConnection(oldSection);
        else
            oldSection.mStart.RemoveConnection(oldSection);
        if (mTrackNetwork != null)
        {
            mTrackNetwork.RemoveSection(oldSection);
        }
        mbGameObjectDirty = true;
    }

    /// <summary>
    /// Builds a new section from this gate to the node at the tested block and links both ends.
    /// Returns false, changing nothing, when the current forward section already ends at that node
    /// or the node refuses through CanConnect. Throws when the block's entity is this gate or not a
    /// TrackNode.
    /// </summary>
    bool ConnectForward(Segment checkSegment, long checkX, long checkY, long checkZ, ushort cube)
    {
        eSegmentEntity entityType = eSegmentEntity.Num;
        if (cube == eCubeTypes.TrackGate)
            entityType = eSegmentEntity.TrackGate;
        else if (cube == eCubeTypes.TrackTerminus)
            entityType = eSegmentEntity.TrackTerminus;
        else if (cube == eCubeTypes.TrackPoint)
            entityType = eSegmentEntity.TrackPoint;
        else
            throw new AssertException("Attempting to connect TrackGate to non Tracknode entity?");


        // The cube type picks which entity kind to fetch from the segment.
        MachineEntity found = checkSegment.FetchEntity(entityType, checkX, checkY, checkZ) as MachineEntity;

        if(found == this)
            throw new AssertException("Coding fail, Gate found itself!");
        
        TrackNode node = found as TrackNode;
        if(node == null)
            throw new AssertException("Ralbelix code failure, track entity is not a TrackNode!");

        //make sure the section from A to B doesn't already exist
        if(mForwardSection != null && mForwardSection.Contains(node))
            return false;

        //make sure that, if this gate is connected to something, just continue searching
        if (!node.CanConnect(this))
            return false;

        mForwardSection = new TrackSection();
        mForwardSection.mStart = this;
        mForwardSection.mEnd = node;

        // Straight-line block distance; a diagonal node at offset (3, 0, 3) gives sqrt(18), about
        // 4.24.
        mForwardSection.mLength = new Vector3((float)(found.mnX - mnX), (float)(found.mnY - mnY), (float)(found.mnZ - mnZ)).magnitude;

        mForwardConnection = found;
        mForwardState = TrackBeamState.Connected;
        // The other node stores the same section object, which lets either end cancel it later
        // through RemoveConnection.
        node.RegisterConnection(this, mForwardSection);
        UpdateSectionConnections();
        mbGameObjectDirty = true;

        // If this gate has a network, the section joins it and the node's network is merged into
        // it. Otherwise the gate adopts the node's network, which may still be null.
        if(mTrackNetwork != null)
        {
            mTrackNetwork.RegisterNewSection(mForwardSection);
            TrackNetwork otherNetwork = node.GetNetwork();
            if (otherNetwork != null)
                mTrackNetwork.MergeNetwork(otherNetwork);
        }
        else
        {
            mTrackNetwork = node.GetNetwork();
            if(mTrackNetwork != null)
                mTrackNetwork.RegisterNewSection(mForwardSection);
        }
        return true;
        
    }

    /// <summary>
    /// Same loop as UpdateSearchForward with the step negated; after a find, it switches to a
    /// forward search when the forward side is empty.
    /// </summary>
    void UpdateSearchBackward()
    {
        if(mBackwardConnection != null)
        {
            if(mBackwardState == TrackBeamState.Hidden)
            {
                mrIdleTimer = CONNECTED_SEARCH_INTERVAL;
                mState = State.Idle;
                return;
            }
        }



        Vector3 worldVector = Vector3.zero;
        for (int i = 0; i < BLOCK_CHECKS_PER_UPDATE; i++)
        {
            // Example: with the gate facing +z and right +x, a turned gate at distance 2 tests
            // offset (-2, 0, -2).
            worldVector = (-mnCheckDistance) * mBaseForwards;
            if (mbTurned45Degrees)
            {
                worldVector -= mnCheckDistance * mBaseRight;
            }
            long checkX = mnX + (long)(worldVector.x);
            long checkY = mnY + (long)(worldVector.y);
            long checkZ = mnZ + (long)(worldVector.z);
            
            debugX = checkX;
            debugY = checkY;
            debugZ = checkZ;
            
            Segment segment = AttemptGetSegment(checkX, checkY, checkZ);
            if (segment == null)
                return;

            ushort cube = segment.GetCube(checkX, checkY, checkZ);
            if(cube == eCubeTypes.TrackGate || cube == eCubeTypes.TrackPoint || cube == eCubeTypes.TrackTerminus)
            {
                //we found a gate, point or terminus, connect to it
                bool tracksAdded = ConnectBackward(segment, checkX, checkY, checkZ, cube);
                mLastSearchResult = SearchResult.FoundNode;
                if (mForwardConnection == null)
                {
                    //search for forwards connection
                    mState = State.SearchingForward;
                    mnCheckDistance = 1;
                }
                else if (tracksAdded)//if the segment backwards hasn't connected yet, but ahead has, our network has changed and we should check for trains etc
                    //also when we're trying to connect 2 positions that already connect, don't go in an infinite loop of search->find->search...
                {
                    mrIdleTimer = UNCONNECTED_SEARCH_INTERVAL;
                    mState = State.Idle;
                }
                else
                {
                    mrIdleTimer = CONNECTED_SEARCH_INTERVAL; //idle much longer now, we're connected and can't connect to something else that's empty
                    mState = State.Idle;
                }
                break;
            }
            if (!CubeHelper.IsTypeConsideredPassable(cube))
            {
                mState = State.Idle; //wait some time before trying again
                mrIdleTimer = UNCONNECTED_SEARCH_INTERVAL;
                mLastSearchResult = SearchResult.HitObstacle;
                if (mBackwardConnection != null)
                {
                    CancelBackwardConnection();
                }
                break;
            }

            mnCheckDistance++;
            if(mnCheckDistance > (mbTurned45Degrees ? MAX_CONNECT_DIAGONAL : MAX_CONNECT_LENGTH))
            {
                mState = State.Idle; //wait some time before trying again
                mrIdleTimer = UNCONNECTED_SEARCH_INTERVAL;
                mLastSearchResult = SearchResult.ReachedMaxDistance;
                if (mBackwardConnection != null)
                {
                    CancelBackwardConnection();
                }
                break;
            }
        }
    }

    /// <summary>
    /// Backward counterpart of CancelForwardConnection; it also reruns UpdateSectionConnections,
    /// which does nothing once this side is null.
    /// </summary>
    void CancelBackwardConnection()
    {
        TrackSection oldSection = mBackwardSection;
        mBackwardConnection = null;
        mBackwardSection = null;
        mBackwardState = TrackBeamState.Unconnected;

        // The far end is told even without a network.
        if (oldSection.mStart == this)
            oldSection.mEnd.RemoveConnection(oldSection);
        else
            oldSection.mStart.RemoveConnection(oldSection);
        UpdateSectionConnections();
        if (mTrackNetwork != null)
        {
            mTrackNetwork.RemoveSection(oldSection);
        }
        mbGameObjectDirty = true;
    }

    /// <summary>
    /// Backward counterpart of ConnectForward; this gate is still the section's start, so mStart
    /// names the gate that built it.
    /// </summary>
    bool ConnectBackward(Segment checkSegment, long checkX, long checkY, long checkZ, ushort cube)
    {
        eSegmentEntity entityType = eSegmentEntity.Num;
        if (cube == eCubeTypes.TrackGate)
            entityType = eSegmentEntity.TrackGate;
        else if (cube == eCubeTypes.TrackTerminus)
            entityType = eSegmentEntity.TrackTerminus;
        else if (cube == eCubeTypes.TrackPoint)
            entityType = eSegmentEntity.TrackPoint;
        else
            throw new AssertException("Attempting to connect TrackGate to non Tracknode entity?");

        MachineEntity found = checkSegment.FetchEntity(entityType, checkX, checkY, checkZ) as MachineEntity;
        
        if(found == this)
            throw new AssertException("Coding fail, Gate found itself!");
        
        TrackNode node = found as TrackNode;
        if(node == null)
            throw new AssertException("Ralbelix code failure, track entity is not a TrackNode!");

        //make sure the section from A to B doesn't already exist
        if(mBackwardSection != null && mBackwardSection.Contains(node))
            return false;

        //make sure that, if this gate is connected to something, just continue searching
        if (!node.CanConnect(this))
            return false;

        mBackwardSection = new TrackSection();
        mBackwardSection.mStart = this;
        mBackwardSection.mEnd = node;

        mBackwardSection.mLength = new Vector3((float)(found.mnX - mnX), (float)(found.mnY - mnY), (float)(found.mnZ - mnZ)).magnitude;

        mBackwardConnection = found;
        mBackwardState = TrackBeamState.Connected;
        node.RegisterConnection(this, mBackwardSection);
        UpdateSectionConnections();
        mbGameObjectDirty = true;

        if(mTrackNetwork != null)
        {
            mTrackNetwork.RegisterNewSection(mBackwardSection);
            TrackNetwork otherNetwork = node.GetNetwork();
            if (otherNetwork != null)
                mTrackNetwork.MergeNetwork(otherNetwork);
        }
        else
        {
            mTrackNetwork = node.GetNetwork();
            if(mTrackNetwork != null)
                mTrackNetwork.RegisterNewSection(mBackwardSection);
        }

        return true;
    }

    /// <summary>
    /// Counts the idle timer down by the low-frequency step. On expiry, it starts a search from
    /// distance 1 in the direction opposite the previous idle-triggered one. Searches that chain
    /// directly from one side to the other do not update mLastSearchState.
    /// </summary>
    void UpdateIdle()
    {
        mrIdleTimer -= LowFrequencyThread.mrPreviousUpdateTimeStep;
        if (mrIdleTimer <= 0f)
        {
            if(mLastSearchState == State.SearchingForward)
            {
                mState = State.SearchingBackward;
                mLastSearchState = State.SearchingBackward;
            }
            else
            {
                mState = State.SearchingForward;
                mLastSearchState = State.SearchingForward;
            }
            mnCheckDistance = 1;
            mLastSearchResult = SearchResult.None;
        }
    }
}
