/*
 * Drives a server-only camouflage bot that appears near the local player, settles onto the voxel
 * grid, and switches between hiding and walking depending on where the player is looking. Update
 * keeps a float position in mUnityPos and moves it up or down each frame from the passability of
 * the bot's own cube and the cube below. Every twelfth update it passes distance and facing to
 * UpdateHide. UpdateHide and the Opening timer drive SetNewState, which resets the shared state
 * timer and starts the matching animation and sound.
 */
using UnityEngine;
using System.Collections.Generic;
public class MantisBot : MonoBehaviour
 {
     public List<AudioClip> maSFX;
     /// <summary>
     /// Seconds since the last SetNewState call. It is reset even when the state does not change,
     /// so the checks in Update and UpdateHide measure time since the last request.
     /// </summary>
     float mrStateTimer;
     eState meState;
    long mnX, mnY, mnZ;
    /// <summary>
    /// Authoritative float position; transform.position is rebuilt from it plus mHeightMod every
    /// frame.
    /// </summary>
    Vector3 mUnityPos;
    float mrSpinRate;
    float mrTrackPlayerXMod;
    float mrTrackPlayerZMod;
    int mnUpdates;
    /// <summary>
    /// Set once UpdateHide has hidden the bot; only then can a later check with no reason to hide
    /// switch it to Opening.
    /// </summary>
    bool mbVisible;
    public Vector3 mHeightMod = new Vector3(0f, 0.5f, 0f);
    /// <summary>
    /// Cube type the bot expects directly beneath it when it finishes opening.
    /// </summary>
    ushort mCamoType = eCubeTypes.RoughHewnRock;
    bool mbInitialised = false;
    /// <summary>
    /// UpdateHide uses these three distances, and Start shifts each by -5 to 4. Update only calls
    /// UpdateHide when the player is closer than HideDistance or farther than
    /// FarFeelingSafeDistance.
    /// </summary>
    float BehindHideDist = 32f;
    float HideDistance = 48f;
    float FarFeelingSafeDistance = 72f;
    public enum eState
    {
        Hiding,
        Opening,
        LookingForCamo,
        Attacking,
        Running,
    }
    void Spawn( long x, long y, long z)
    {
        mnX = x;
        mnY = y;
        mnZ = z;   
    }
    void Start()
    {
        // Clients disable the bot entirely, so only the server simulates it.
        if (!WorldScript.mbIsServer)
        {
            gameObject.SetActive(false);
            return;
        }
        gameObject.GetComponent<Animation>()["MantisBotOff"].speed = 4f;
        gameObject.GetComponent<Animation>().CrossFade("MantisBotOff");
        SetNewState(eState.Hiding);
        // A random start from 0 to 999 means bots spawned together do not all run the
        // every-12-update hide check on the same frame.
        mnUpdates = UnityEngine.Random.Range(0, 1000);

        // Integer Range excludes its maximum, so the spin rate is 5 to 19 over 40 (0.125 to 0.475)
        // and the tracking offsets run from -15 to 14.
        mrSpinRate = (float)UnityEngine.Random.Range(5, 20) / 40f;
        mrTrackPlayerXMod = (float)UnityEngine.Random.Range(-15, 15);
        mrTrackPlayerZMod = (float)UnityEngine.Random.Range(-15, 15);

        BehindHideDist += UnityEngine.Random.Range(-5, 5);
        HideDistance += UnityEngine.Random.Range(-5, 5);
        FarFeelingSafeDistance += UnityEngine.Random.Range(-5, 5);
    }
    void Update()
    {
        // Placement waits until the world, the local player and a nonzero player forward exist,
        // and the placement frame returns without simulating.
        if (!mbInitialised)
        {//only have to do this once, then the camobot acts independently
            if (WorldScript.instance == null)
                return;
            if (WorldScript.instance.localPlayerInstance == null)
                return;
            if (WorldScript.instance.localPlayerInstance.mForwards == Vector3.zero)
                return;
            // Places the bot four units ahead of the player, lifts it by the player's up vector,
            // then scatters it by -8 to 7 on x and z.
            Vector3 lNewPosition = WorldScript.instance.localPlayerInstance.mPosition + (WorldScript.instance.localPlayerInstance.mForwards * 4f) + WorldScript.instance.localPlayerInstance.gameObject.transform.up;            
            lNewPosition.x += UnityEngine.Random.Range(-8, 8);
            lNewPosition.z += UnityEngine.Random.Range(-8, 8);
            transform.position = lNewPosition;
            
            WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity(lNewPosition, out mnX, out mnY, out mnZ);
            mUnityPos = lNewPosition;
            mbInitialised = true;
            return;
        }
        mrStateTimer += Time.deltaTime;
        Vector3 lUnityBlock = mUnityPos;
        // Voxel lookup uses the stored float position, not the rendered one that includes
        // mHeightMod.
        WorldScript.instance.mPlayerFrustrum.GetCoordsFromUnity(lUnityBlock, out mnX, out mnY, out mnZ);
        ushort lOnCube = WorldScript.instance.GetCube(mnX, mnY, mnZ);
        ushort lOnCube2 = WorldScript.instance.GetCube(mnX, mnY -1, mnZ);
        // Despite the names, both flags mean passable: the first is for the bot's own cube, the
        // second for the cube below.
        bool lbStandsOn = CubeHelper.mabIsCubePassable[(int)lOnCube];
        bool lbStandsOn2 = CubeHelper.mabIsCubePassable[(int)lOnCube2];
        float lrYMod = 0f;
        // If either looked-up cube is NULL, the bot is put back in front of the player, but the
        // cube values already read are still used for the rest of this frame.
        if (lOnCube == eCubeTypes.NULL || lOnCube2 == eCubeTypes.NULL)
        {//respawn
            Vector3 lNewPosition = WorldScript.instance.localPlayerInstance.mPosition + (WorldScript.instance.localPlayerInstance.mForwards * 4f) + WorldScript.instance.localPlayerInstance.gameObject.transform.up;
            lNewPosition.x += UnityEngine.Random.Range(-8, 8);
            lNewPosition.z += UnityEngine.Random.Range(-8, 8);
            transform.position = lNewPosition;
            mUnityPos = lNewPosition;
        }
        
        // Net vertical step per frame. Both cubes open gives -0.1 (falling). Own cube solid with
        // open below gives +0.05. Both solid gives +0.1, because the next check adds another 0.05.
        // Open over solid gives 0 (standing).
        if (lbStandsOn && lbStandsOn2)
        {
            lrYMod -= 0.1f;
        }
        else
        {
            if (!lbStandsOn && !lbStandsOn2)
            {
                lrYMod += 0.05f;
            }
        }
        if (!lbStandsOn)
        {
            lrYMod += 0.05f;
        }
        if (lbStandsOn && !lbStandsOn2)
        {
            ///floor my posiiton- stop weird idle wobbling
            float lrAmount = mUnityPos.y - (int)mUnityPos.y;
            // Eases y down toward its truncated integer: at y 10.3 the gap is 0.3, and with dt
            // 0.02 it shrinks by a fifth each frame.
            if (lrAmount > 0.01f)
            {
                mUnityPos.y -= lrAmount * Time.deltaTime * 10f;
            }
            if (meState == eState.Hiding)
            {
                // While hiding, x and z ease downward until value+0.5 is whole, so x 3.2 (gap 0.7)
                // slides toward 2.5.
                lrAmount = (mUnityPos.x + 0.5f) - (int)(mUnityPos.x + 0.5f);
                mUnityPos.x -= lrAmount * Time.deltaTime * 10f;
                lrAmount = (mUnityPos.z + 0.5f) - (int)(mUnityPos.z + 0.5f);
                mUnityPos.z -= lrAmount * Time.deltaTime * 10f;
            }
        }
        mUnityPos.y += lrYMod;
        transform.position = mUnityPos + mHeightMod;
        mnUpdates++;
        Vector3 lDirectionToPlayer = WorldScript.instance.localPlayerInstance.mPosition - transform.position;
        // The dot of the player's forward with the player-minus-bot vector is positive when the
        // bot is behind the player and negative when it is in front. Distances between the two
        // thresholds skip UpdateHide and keep the current state.
        if (mnUpdates % 12 == 0)
        {
            //work out if we should hide or should prepare to attack
            float lrDotProd = Vector3.Dot(WorldScript.instance.localPlayerInstance.mForwards, lDirectionToPlayer);
            float lrDistToPlayer = lDirectionToPlayer.magnitude;
            if (lrDistToPlayer < HideDistance || lrDistToPlayer > FarFeelingSafeDistance)                
            {
                UpdateHide(lrDistToPlayer, lrDotProd);
            }
        }
        //check my direction
        if (meState == eState.Hiding && mrStateTimer < 5f)
        {
            //cap height up and down for when he's mostly hidden
            Vector3 lAngles = transform.forward;
            // Scaling z by 0.75 every frame for the first five seconds of hiding keeps shrinking
            // that component relative to x and y.
            lAngles.z *= 0.75f;
            transform.forward = lAngles;
        }
        // After two seconds of opening, the bot always starts looking for camo; a mismatch with
        // mCamoType below it is only logged.
        if (meState == eState.Opening && mrStateTimer >= 2f)
        {
            //check there's the right camo underneath me!
            if (lOnCube2 != mCamoType)
            {
                //I failed to find camo?
                Debug.Log("CamoBot awake and looking for camo type " + TerrainData.mEntries[mCamoType].Name + " but is currently on " + TerrainData.mEntries[lOnCube2].Name);
                //I'll wait for his state timer to catch-up and switch to looking for camo anyway
                SetNewState(eState.LookingForCamo);
            }
            else
            {                
                SetNewState(eState.LookingForCamo);
            }
        }
        if (meState == eState.LookingForCamo)
        {
            // Walk speed equals the seconds spent in this state, capped at 3 units per second. The
            // walk animation speed follows timer/3 only until the cap, then keeps its last value.
            float lrSpeedMult = mrStateTimer;
            if (lrSpeedMult > 3f)
                lrSpeedMult = 3f;
            else
                gameObject.GetComponent<Animation>()["MantisBotWalk"].speed = lrSpeedMult / 3f;
            //move towards position I'd like to be in                
            Vector3 lDirectionMoving = transform.forward;
            // Movement is horizontal only; vertical motion comes from lrYMod.
            Vector3 lXZOnlyMovingDir = lDirectionMoving;
            lXZOnlyMovingDir.y = 0;
            mUnityPos += lXZOnlyMovingDir * (lrSpeedMult) * Time.deltaTime;
            //change forward vector towards up or down to match slope
            float lrXChange = ((lrYMod * 10f) - (lDirectionMoving.y)) / 25f;
            lDirectionMoving.y += lrXChange;
            transform.forward = lDirectionMoving;
            //if I'm not opening on a direction that directly heads towards the player, 
            if (lDirectionToPlayer.sqrMagnitude > 256f)
            {
                //spin towards the player slowly.
                Vector3 lMustMoveTowards = WorldScript.instance.localPlayerInstance.mPosition + new Vector3(mrTrackPlayerXMod, 0f, mrTrackPlayerZMod);
                Vector3 lMyMustChange = lMustMoveTowards - transform.position;
                transform.forward += (lMyMustChange - transform.forward) * Time.deltaTime * mrSpinRate;
            }
        }
    }

    /// <summary>
    /// Behind the player (dot &gt; 0) the bot hides within BehindHideDist; in front of the player
    /// (dot &lt; 0) it hides within HideDistance. A dot of exactly 0 never hides.
    /// </summary>
    void UpdateHide( float lrDistToPlayer, float lrDot)
    {
        //if my dotrpoduct is negative(i'm looking away)        
        bool lbHide = false;
        if (lrDot > 0f)
        {
            if (lrDistToPlayer < BehindHideDist)
            {
                lbHide = true;
            }
        }
        else
        {
            if (lrDot < 0f && lrDistToPlayer < HideDistance)
            {
                lbHide = true;
            }
        }
        //if I'm behind, it's less likely to randomly panic cos other people are looking around
        if (lbHide)
        {
            // Hiding again needs mbVisible false and more than 0.2 s since the last state change,
            // and the forward is flattened to y 0 first.
            if (!mbVisible && mrStateTimer > 0.2f)
            {
                //then someone just looked at me
                //round nobs to stop weird idling problems
                Vector3 lAngles = transform.forward;
                lAngles.y = 0f;
                transform.forward = lAngles;

                SetNewState(eState.Hiding);
                mbVisible = true;
            }
        }
        else if(mbVisible)
        {//then someone just looked away
            SetNewState(eState.Opening);
            mbVisible = false;
        }
    }
    /// <summary>
    /// The timer resets on every call, but animation and sound play only on an actual change; maSFX
    /// needs at least eight clips for indices 0 and 7.
    /// </summary>
    void SetNewState(eState leNewState)
    {
        mrStateTimer = 0f;
        if (meState != leNewState)
        {
            Debug.Log("Mantis setting state from [" + meState.ToString() + "][" + leNewState.ToString() + "]");
            meState = leNewState;
            if (meState == eState.Opening)
            {
                gameObject.GetComponent<Animation>().CrossFade("MantisBotOn", 0.1f, PlayMode.StopAll);
                gameObject.GetComponent<AudioSource>().PlayOneShot(maSFX[0]);
            }
            if (meState == eState.Hiding)
            {
                gameObject.GetComponent<Animation>().CrossFade("MantisBotOff", 0.1f, PlayMode.StopAll);
                gameObject.GetComponent<AudioSource>().PlayOneShot(maSFX[7]);
            }
            if (meState == eState.LookingForCamo)
            {
                // Walking uses a one-second crossfade, where the other states use 0.1.
                gameObject.GetComponent<Animation>().CrossFade("MantisBotWalk", 1f, PlayMode.StopAll);
            }
        }
    }
}
