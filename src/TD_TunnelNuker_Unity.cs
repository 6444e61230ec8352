/*
 * Mirrors a TD_TunnelNuker on screen. Start binds the mob from the SpawnableObjectScript wrapper.
 * Update plays the death sequence once the mob is dead, eases the transform toward the mob's block
 * position, and turns it along the mob's route direction.
 */
using UnityEngine;


public class TD_TunnelNuker_Unity : MonoBehaviour
{
    private TD_TunnelNuker mob;

    public bool DestroyCalled;

    bool mbConfigured;
    int mnHealth;
    float mrSwingTimer;
    float GravityRate;



    int mnDeadFrames;

    int mnUpdates;

    bool mbDoneExplodeEffect;
    // Use this for initialization
    void Start()
    {
        GameObjectWrapper wrap = GetComponent<SpawnableObjectScript>().wrapper;

        if (wrap == null)
        {
            return;
        }

        mob = wrap.mPayload as TD_TunnelNuker;

        // Any non-negative start arms the one-time negative-health check in Update.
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

        // The mob's Dead state alone is enough to enter here. The health half of the test also
        // needs mbConfigured.
        if ((mob.mnHealth <= 0 && mbConfigured) || mob.mState == TD_TunnelNuker.State.Dead)
        {
            mnDeadFrames++;

            // Each dead frame lowers the audio pitch by deltaTime until it reaches 0.2 or just
            // below it.
            if (GetComponent<AudioSource>().pitch > 0.2f)
                GetComponent<AudioSource>().pitch -= Time.deltaTime;

            // Only the first dead frame starts the Explode animation.
            if (mnDeadFrames == 1)
            {
                     Animation mAnim = transform.Search( "Explosive Bug-Orange" ).GetComponent<Animation>();
                    mAnim.CrossFade("Explode", 0.1f);

                

            }

            // Runs once after the mob has exploded. The burst effect and Die animation show only
            // within 192 units of the player, but the flag is set either way, so this is not
            // retried.
            if (mob.mbHasExploded && !mbDoneExplodeEffect)
            {
                if (mob.mDistanceToPlayer < 192)
                {
                    transform.Search("FX-Burst-Orange").gameObject.SetActive( true );
                    Animation mAnim = transform.Search( "Explosive Bug-Orange" ).GetComponent<Animation>();
                    mAnim.CrossFade("Die", 0.1f);
                }

                mbDoneExplodeEffect = true;
            }


            // After 600 dead frames the object destroys itself and logs whether Destroy had been
            // flagged.
            if (mnDeadFrames > (600))
            {
                Debug.LogWarning("Warning, TunnelNuker " + mob.mnServerID + " should have died 10 seconds ago! Destroy() was " + (DestroyCalled ? "" : "NOT ") + "called!");
                UnityEngine.Object.Destroy(this.gameObject);
            }

        }

        if (mob.mnHealth < 0 && mnHealth >= 0)
        {

            mnHealth = -1;

            return;
        }


        // Out-of-view segments resync only on every 600th frame. Each step moves an axis a
        // deltaTime fraction of the gap, and falling speed ramps up through GravityRate as in the
        // other mob scripts.
        if (!mob.mSegment.mbOutOfView || mnUpdates % 600 == 0)
        {
            Vector3 CurrentTargetPosition = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mob.mnX, mob.mnY, mob.mnZ) + mob.mBlockOffset;
            CurrentTargetPosition.x += 0.5f;
            CurrentTargetPosition.y += 0.5f;
            CurrentTargetPosition.z += 0.5f;

            Vector3 CurrentPosition = transform.position;

            Vector3 stepPosition = Vector3.zero;
            stepPosition.x = CurrentPosition.x + (CurrentTargetPosition.x - CurrentPosition.x) * Time.deltaTime;
            stepPosition.z = CurrentPosition.z + (CurrentTargetPosition.z - CurrentPosition.z) * Time.deltaTime;
            float YDelta = CurrentTargetPosition.y - CurrentPosition.y;
            float GravitySpeedScale = 0;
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

            // Facing blends toward mTargetDelta, the route direction the nuker flies along.
            transform.forward += (mob.mTargetDelta - transform.forward) * Time.deltaTime;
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
