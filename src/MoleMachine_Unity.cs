/*
 * Keeps a Unity object in step with the MoleMachineMob it wraps. Start takes the mob from the
 * SpawnableObjectScript wrapper. Update then eases the transform toward the mob's block position
 * and turns it toward the mob's move direction. It also destroys the object if, after
 * configuration, the mob has shown zero health or less on more than 600 frames.
 */
using UnityEngine;


public class MoleMachine_Unity : MonoBehaviour
{
    private MoleMachineMob mob;

    public bool DestroyCalled;

    bool mbConfigured;
    int mnHealth;
    float mrSwingTimer;
    float GravityRate;



    int mnDeadFrames;

    int mnUpdates;
    // Use this for initialization
    void Start()
    {
        GameObjectWrapper wrap = GetComponent<SpawnableObjectScript>().wrapper;

        if (wrap == null)
        {
            return;
        }

        mob = wrap.mPayload as MoleMachineMob;
        mbConfigured = true;

        // Any value of zero or more works here. It arms the one-time check in Update, which sets
        // this to -1 on the first frame the mob's health goes negative.
        mnHealth = 123;
    }

    // Update is called once per frame
    void Update()
    {
        mnUpdates++;

        if (mob == null)
        {
            return;
        }

        if (mob.mnHealth <= 0 && mbConfigured)
        {
            mnDeadFrames++;
            if (mnDeadFrames > 600)
            {
                Debug.LogWarning("Warning, MoleMachine " + mob.mnServerID + " should have died 10 seconds ago! Destroy() was " + (DestroyCalled ? "" : "NOT ") + "called!");
                UnityEngine.Object.Destroy(this.gameObject);
            }
        }

        if (mob.mnHealth < 0 && mnHealth >= 0)
        {
            mnHealth = -1;
            return;
        }

        // While the mob's segment is out of view, the transform is resynced only on every 600th
        // frame.
        if (!mob.mSegment.mbOutOfView || mnUpdates % 600 == 0)
        {
            Vector3 CurrentTargetPosition = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mob.mnX, mob.mnY, mob.mnZ) + mob.mBlockOffset;
            CurrentTargetPosition.x += 0.5f;
            CurrentTargetPosition.y += 0.5f;
            CurrentTargetPosition.z += 0.5f;

            Debug.DrawRay(CurrentTargetPosition, Vector3.up * 2, Color.cyan, 10.5f);

            Vector3 CurrentPosition = transform.position;

            Vector3 stepPosition = Vector3.zero;
            // Each axis closes a Time.deltaTime fraction of the remaining gap. For example, a
            // 10-unit gap at deltaTime 0.02 moves 0.2 units this frame.
            stepPosition.x = CurrentPosition.x + (CurrentTargetPosition.x - CurrentPosition.x) * Time.deltaTime;
            stepPosition.z = CurrentPosition.z + (CurrentTargetPosition.z - CurrentPosition.z) * Time.deltaTime;
            float YDelta = CurrentTargetPosition.y - CurrentPosition.y;
            float GravitySpeedScale = 0;
            // Rising or level targets use a fixed scale of 30. Falling ones use GravityRate, which
            // restarts at 1 and grows by deltaTime on each falling frame, so a descent starts slow
            // and speeds up: the first 0.02 s frame uses 1.02.
            if (YDelta >= 0)
            {
                GravityRate = 1;
                GravitySpeedScale = 30.0f;
            }
            else
            {
                GravityRate += Time.deltaTime;
                GravitySpeedScale = GravityRate;

                if (GravityRate > 30)
                    GravityRate = 30;
            }
            stepPosition.y = CurrentPosition.y + ((YDelta * Time.deltaTime * GravitySpeedScale));


            transform.position = stepPosition;

            transform.forward += (mob.mMoveDelta - transform.forward) * Time.deltaTime;
        }
        // visibility for GFX

        bool bShouldBeVisible = true;


        // prevent drawing if we're far away
        if (mob.mDistanceToPlayer > CamDetail.SegmentDrawDistance)
            bShouldBeVisible = false;

        if (mob.mVectorToPlayer.y > 32)
            bShouldBeVisible = false;

        // no drawing if we're behind
        if (mob.mDotWithPlayerForwards < -4)
            bShouldBeVisible = false;

        // no drawing if the terrain has blocked out line of sight
        if (mob.mSegment.mbOutOfView)
            bShouldBeVisible = false;
    }
}
