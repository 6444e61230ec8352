/*
 * Runs a tunnelling mob on the mob update thread that flies toward the Central Power Hub. In Idle
 * it picks a hub point and requests a raycast. In Raycasting it waits for the result and sets a
 * straight route up to the first obstruction. In Moving it flies that route, and in Dead it
 * explodes on the server and is removed. If the hub is destroyed, the mob instead rises and is
 * removed. Along the way it writes static CentralPowerHub coordinates and can set
 * MobSpawnManager.mbRequestNuker to ask for another nuker.
 */
using System;
using System.Threading;
using UnityEngine;

public class TD_TunnelNuker : MobEntity
{
    /// <summary>
    /// Zero means UpdateIdle retries FindRoute on every idle update.
    /// </summary>
    public const float ROUTE_INTERVAL = 0.0f;

    private float routeTime;
    private float moveTime;

    private System.Random rand;


    private RaycastRequest raycast;
    private RaycastRequest CPHRayTarget;

    private long mnTargetX;
    private long mnTargetY;
    private long mnTargetZ;
    private Vector3 mTargetOffset;
    public float mTargetDistance;

    public Vector3 mTargetDelta;

    private long mnSourceX;
    private long mnSourceY;
    private long mnSourceZ;
    private Vector3 mSourceOffset;


    private float mrStateTimer;
    private int mnNumSuccessfulMoves;
    public bool mbRequestAttackVisual;
    private bool mbLeaving;

    public State mState;

    public bool mbHasExploded;

    private float FLY_SPEED = 1.0f;
    private float mrSpeedScale = 1.0f;
    private int mnRCFails;

    public enum State
    {
        Idle,
        Raycasting,
        Moving,
        Dead,
    }

    public TD_TunnelNuker()
        : base(MobType.TD_TunnelNuker, SpawnableObjectEnum.Mob_TunnelNuker)
    {
        rand = new System.Random();

        mState = State.Idle;

        mnHealth = 2 * 60 * 60;

        mnNumSuccessfulMoves = 0;
    }
    /// <summary>
    /// Raycasts shorter than this mark the nuker as unneeded. Longer ones have this amount
    /// subtracted from their length.
    /// </summary>
    public static int MinDist = 32;

    public override void SpawnGameObject()
    {
        base.SpawnGameObject();
    }

    public override int TakeDamage(int lnDamage)
    {
        // The nuker ends itself with damage of exactly mnHealth + 1. That value is excluded, so
        // the achievement unlocks only for other hits big enough to kill a living nuker.
        if (mnHealth > 0 && lnDamage != mnHealth + 1 && lnDamage >= mnHealth)
        {
            Achievements.UnlockAchievementDelayed(Achievements.eAchievements.ePurpleShark);
        }
        base.TakeDamage(lnDamage);
        mnHealth -= lnDamage;
        return mnHealth;
    }
    

    public override void Init()
    {
        base.Init();
    }

    public override void MobUpdate()
    {
        // A hub X of 0 is treated as not yet loaded, and the whole update is skipped, state timer
        // included.
        if (CentralPowerHub.mnCPH_X == 0)
        {
            Debug.LogWarning("Warning, NukerMob mob can't routefind towards CPH, CPH hasn't loaded!");
            return;
        }

        mrStateTimer += MobUpdateThread.mrPreviousUpdateTimeStep;

        // This runs before the switch. Health that drops to zero or below by any path, including
        // the self-damage calls inside the switch, therefore moves the mob to Dead by the next
        // update.
        if (mState != State.Dead && mnHealth <= 0)
        {

            SetNewState(State.Dead);
        }

        // Leaving overrides every state, Dead included. The first pass resets the timer, each
        // update then lifts the mob 5 blocks, and the mob is removed once the timer passes 3
        // seconds.
        if( CentralPowerHub.Destroyed || mbLeaving )
        {
            mLook = Vector3.up;
            if (!mbLeaving)
            {
                mrStateTimer = 0;
                mbLeaving = true;
            }
            mnY += 5;
            MobManager.instance.MoveMob(this, mnX, mnY, mnZ, mBlockOffset );
            
            
            if (mrStateTimer > 3.0f)
            {
                MobManager.instance.DestroyMob(this);
            }
            return;
        }

        switch (mState)
        {
            case State.Raycasting:
                {
                    // With no pending request there is nothing to wait for, so the nuker returns
                    // to Idle to pick a new route.
                    if (raycast == null)
                    {
                        SetNewState(State.Idle);

                        break;
                    }

                    if (raycast.mResult != null)
                    {
                        TryRoute();
                    }


                    break;
                }

            case State.Moving:
                {
                    UpdateMove();
                    break;
                }

            case State.Idle:
                {
                    UpdateIdle();
                    break;
                }


            case State.Dead:
                {
                    UpdateDead();

                    break;
                }
        }
    }

    private void SetNewState(State lNewState)
    {
        mState = lNewState;
        mrStateTimer = 0;
    }

    private void UpdateDead()
    {
        // One second after death the nuker explodes once and then sinks one block per update.
        // After 3 seconds it is removed and the timer is reset.
        if( mrStateTimer > 1 )
        {
            if (!mbHasExploded)
            {
                ServerConsole.DoServerString("Tunnel Nuker exploding!");
                Explode();
                mbHasExploded = true;

            }

            mnY--;
        }

        if (mrStateTimer > (3))
        {
            MobManager.instance.DestroyMob(this);
            mnY--;

            SetNewState(State.Dead);

        }
    }


     private void UpdateMove()
    {
        // This update's distance is FLY_SPEED times the thread's time step times mrSpeedScale. For
        // example, 2.0 * 0.05 * 1.0 gives 0.1 blocks.
        float lrDistanceToMove = FLY_SPEED * MobUpdateThread.mrPreviousUpdateTimeStep * mrSpeedScale;
        if (lrDistanceToMove <= 0.0f)
            Debug.LogError("Error, nuker only moved " + lrDistanceToMove);

        // The update that crosses the 8-block mark points the hub's 3x3 page coordinates at the
        // nuker's current block.
        if (mTargetDistance > 8)
        {
            mTargetDistance -= lrDistanceToMove;

            if (mTargetDistance <= 8)
            {

                CentralPowerHub.mn3x3PageX = mnX;
                CentralPowerHub.mn3x3PageY = mnY;
                CentralPowerHub.mn3x3PageZ = mnZ;
            }
        }
        else
        {
            mTargetDistance -= lrDistanceToMove;

        }

       

        // Whole-block parts of the stored offset are carried into the block coordinates and
        // removed from the new offset. For example, offset x of 1.2 plus a 0.5 step gives 1.7, so
        // the mob moves one block and keeps 0.7. The cast truncates toward zero, so offsets
        // between -1 and 1 carry nothing.
        Vector3 lMoveVector = mBlockOffset + mTargetDelta * lrDistanceToMove;
        int lnBlockMoveX = (int)mBlockOffset.x;
        int lnBlockMoveY = (int)mBlockOffset.y;
        int lnBlockMoveZ = (int)mBlockOffset.z;
        if (lnBlockMoveX != 0 || lnBlockMoveY != 0 || lnBlockMoveZ != 0)
        {
            long lnNewBlockX = mnX + lnBlockMoveX;
            long lnNewBlockY = mnY + lnBlockMoveY;
            long lnNewBlockZ = mnZ + lnBlockMoveZ;
            lMoveVector.x -= lnBlockMoveX;
            lMoveVector.y -= lnBlockMoveY;
            lMoveVector.z -= lnBlockMoveZ;
            // If the mob manager refuses the move, the nuker ends itself and stores the refused
            // block as the hub's minecart coordinates.
            if (!MobManager.instance.MoveMob(this, lnNewBlockX, lnNewBlockY, lnNewBlockZ, lMoveVector))
            {
                SetNewState(State.Idle);
                // end nuker
                TakeDamage(mnHealth + 1);
                CentralPowerHub.mnMinecartX = lnNewBlockX;
                CentralPowerHub.mnMinecartY = lnNewBlockY;
                CentralPowerHub.mnMinecartZ = lnNewBlockZ;

            }
        }

        mBlockOffset = lMoveVector;

        // Reaching the end of the route ends the nuker and requests a replacement.
        if (mTargetDistance <= 0)
        {
            TakeDamage(mnHealth + 1);
            MobSpawnManager.mbRequestNuker = true;
        }
    }


    private void UpdateIdle()
    {
        routeTime -= MobUpdateThread.mrPreviousUpdateTimeStep;

        // first, if I don't have a target, try to find one.
        if (routeTime <= 0)
        {
            FindRoute();
            routeTime = ROUTE_INTERVAL;
        }
    }

    private void FindRoute()
    {
        // A result of -1 means there is no valid hub point, so the nuker stays Idle and retries on
        // the next update.
        int lnVisIndex = CentralPowerHub.GetValidVisIndex( true );

        if( lnVisIndex != -1 )
        {
            mnTargetX = CentralPowerHub.mnCPH_Valid_Vis_X[ lnVisIndex ];
            mnTargetY = CentralPowerHub.mnCPH_Valid_Vis_Y[ lnVisIndex ];
            mnTargetZ = CentralPowerHub.mnCPH_Valid_Vis_Z[ lnVisIndex ];

            // The upper bound of System.Random.Next is exclusive, so the target height shifts by
            // -5 to 4 blocks.
            mnTargetY += rand.Next( -5, 5 );

            // setup a raycast to us. 
            raycast = RaycastManager.instance.RequestRaycast(mnX, mnY, mnZ, mBlockOffset,  mnTargetX, mnTargetY, mnTargetZ, WorldHelper.DefaultBlockOffset);

            raycast.mbHitStartCube = false;

            // A short ray ends the nuker, but the state still moves to Raycasting. The Dead check
            // in MobUpdate takes over on the next update.
            if (raycast.mLength < MinDist)
            {
                Debug.LogWarning("TunnelNuke was only " + raycast.mLength + " away - I'm unneeded.");
                TakeDamage(mnHealth + 1);
            }
            else
            {
                raycast.mLength -= MinDist;
            }

            SetNewState(State.Raycasting);
        }
    }

    private void TryRoute()
    {
        // we will have followed the path towards the target until we hit a solid object.

        if (raycast.mResult.mbHitNullSegment)
        {
            // Marks a point two blocks past the hit along the ray as the minecart coordinates,
            // then ends the nuker and asks for another.
            Vector3 dirVector = raycast.mDirection * ( raycast.mResult.mHitLength+2 );

            CentralPowerHub.mnMinecartX = mnX + (long)dirVector.x;
            CentralPowerHub.mnMinecartY = mnY + (long)dirVector.y;
            CentralPowerHub.mnMinecartZ = mnZ + (long)dirVector.z;
            MobSpawnManager.mbRequestNuker = true;

            SetNewState(State.Idle);
            Debug.LogWarning("Asploder cannot asplode due to null segment where to go boom :(");

            TakeDamage(mnHealth + 1);
            raycast = null;


            return;
        }

        if (!raycast.mResult.mbHitSomething)
        {
            ServerConsole.DoServerString("Tunnel Nuker has clear LOS to CPH - all good!");
            Debug.LogWarning("TunnelNuker can see CPH - it's all good. Dying!");
            TakeDamage(mnHealth + 1);
            raycast = null;

            return;
        }

        // otherwise we can now make our route to the block BEFORE the obstruction.

        mTargetOffset = raycast.mResult.mHitOffset;


        // The route covers the hit length along the ray direction, never less than 4 blocks.
        mTargetDistance = raycast.mResult.mHitLength;

        if (mTargetDistance < 4 )
        {
            mTargetDistance = 4;
        }
        mTargetDelta = raycast.mDirection;

        mnSourceX = mnX;
        mnSourceY = mnY;
        mnSourceZ = mnZ;
        mSourceOffset = mBlockOffset;

        SetNewState(State.Moving);

        // Next(50, 150) yields 50 to 149, so the speed ranges from 1.0 to 2.98 blocks per unit of
        // update time step.
        FLY_SPEED = (rand.Next(50, 150) / 50.0f);


        long nMX = mnX + (long)(mTargetDelta.x * mTargetDistance);
        long nMY = mnY + (long)(mTargetDelta.y * mTargetDistance);
        long nMZ = mnZ + (long)(mTargetDelta.z * mTargetDistance);

        CentralPowerHub.mn3x3PageX = nMX;
        CentralPowerHub.mn3x3PageY = nMY;
        CentralPowerHub.mn3x3PageZ = nMZ;
        raycast = null;
    }

    private void Explode()
    {
        if (!WorldScript.mbIsServer)
        {
            TakeDamage(mnHealth + 1);
            return;
        }

        // The radius is 3 to 5 blocks, and the shell below uses one more.
        int lnRad = rand.Next(3, 6);
        int lnTries = 0;
        bool bSuccesc = false;
        // Each world call is retried up to 50 times, with a 100 ms sleep after each failure that
        // blocks this thread. Setting lnTries to 50 on success ends the loop.
        do
        {
            bSuccesc = WorldScript.instance.ExplodeWithStalactites(mnX, mnY, mnZ, lnRad, 166);
            if (!bSuccesc)
            {
                Thread.Sleep(100);
                lnTries++;
            }
            else
            {
                lnTries = 50;
            }
        } while (lnTries < 50);

        lnTries = 0;
        bSuccesc = false;

        // a nice shell
        do
        {
            bSuccesc = WorldScript.instance.GenerateShell(mnX, mnY, mnZ, lnRad+1, 68);
            if (!bSuccesc)
            {
                Thread.Sleep(100);
                lnTries++;
            }
            else
            {
                lnTries = 50;
            }
        } while (lnTries < 50);


        TakeDamage(mnHealth + 1);
    }

}
