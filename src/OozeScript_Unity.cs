/*
 * Drives the visuals, sounds and thrown attack for a BlobMob. Start binds the mob and finds the
 * animation, the mesh renderer and a disabled attack template among the children, and Update then
 * reacts to the mob every frame. It waits until the mob reports a blob type before picking a skin
 * and recording health. After that it plays impact effects on each health drop and a one-time
 * death effect, and throws attack projectiles on request unless difficulty is Easy. It follows the
 * mob's position the same way the other mob scripts do and toggles the renderer by distance and
 * view checks.
 */
using UnityEngine;


public class OozeScript_Unity : MonoBehaviour
{
    private BlobMob mob;
    private Animation mAnim;
    private Renderer mRenderer;
    private BlobMob.State mState;
    private GameObject AttackBlob;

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

        mob = wrap.mPayload as BlobMob;

        mAnim = transform.Search("OozeGFX").GetComponent<Animation>();
        mRenderer = transform.Search("OozeMesh").GetComponent<Renderer>();

        // A large negative start keeps the death check in Update, which needs mnHealth >= 0, from
        // firing until configuration copies in the real health.
        mnHealth = -999999;

        AttackBlob = transform.Search("Attack Blob").gameObject;
        // The child stays hidden and serves only as a template that Update clones for each attack.
        AttackBlob.SetActive(false);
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
                Debug.LogWarning("Warning, Ooze " + mob.mnServerID + " should have died 10 seconds ago! Destroy() was " + (DestroyCalled ? "" : "NOT ") + "called!");
                UnityEngine.Object.Destroy(this.gameObject);
            }
        }

        // Fires once per death. Setting mnHealth to -1 stops the condition from matching again,
        // and the return skips the rest of this frame.
        if (mob.mnHealth < 0 && mnHealth >= 0)
        {
            SurvivalParticleManager.instance.OozeDeathSquirt.transform.position = transform.position;
            SurvivalParticleManager.instance.OozeDeathSquirt.Emit(250);

            mAnim.CrossFade("Dead");
            AudioSpeech3DManager.instance.AlienSquealDeath(transform.position);
            mnHealth = -1;

            return;
        }

        if (!mbConfigured)
        {
            // Configuration is retried every frame until the mob knows its blob type. The type's
            // enum value is then used as the skin index.
            if (mob.meBlobType == BlobMob.eBlobType.eUnknown)
                return;

            int type = (int)mob.meBlobType;

            GetComponentInChildren<MobMaterialSelection>().SetSkin(type);
            mbConfigured = true;
            mnHealth = mob.mnHealth;
        }
        else if (mob.mnHealth < mnHealth)
        {
            mnHealth = mob.mnHealth;

            SurvivalParticleManager.instance.OozeImpactSquirt.transform.position = transform.position;
            SurvivalParticleManager.instance.OozeImpactSquirt.Emit(5);
            AudioSoundEffectManager.instance.DoSplatImpact(transform.position, 1f);
        } 

        // find a place to swing
        mrSwingTimer -= Time.deltaTime;
        // The request flag is cleared even on Easy. There no projectile is thrown and the timer is
        // not reset, so requests are simply dropped.
        if (mrSwingTimer < 0 && mob.mbRequestAttackOnPlayer)
        {
            mob.mbRequestAttackOnPlayer = false;

            // MobDifficulty is not Easy
            if (DifficultySettings.MobDifficulty != DifficultySettings.eMobDifficulty.Easy)
            { 
                // set to swing again in some seconds

                mrSwingTimer = 5;

                GameObject blob = GameObject.Instantiate(AttackBlob) as GameObject;
                blob.SetActive(true);

                blob.transform.position = transform.position;
                // Aims at a point one unit above the local player's position. The velocity below
                // adds 16 along that line plus 4 upward.
                blob.transform.forward = WorldScript.instance.localPlayerInstance.mPosition+Vector3.up - transform.position;

                blob.GetComponent<Rigidbody>().velocity = blob.transform.forward *16 + Vector3.up *4;
            }

               
        }
       

        // update my animation

        if (mState != mob.mState)
        {
            // Animations change only when the mob's state changes, so an Idle state entered with
            // idleTime of 1 or less keeps the previous animation.
            mState = mob.mState;

            if (mState == BlobMob.State.Moving)
                mAnim.CrossFade("Idle", 0.3f);

            if (mState == BlobMob.State.Idle)
            {
                if (mob.idleTime > 1)
                {
                    mAnim.CrossFade("Dead", 0.3f);
                }
            }
        }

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

        // The renderer shows only when all four checks pass: within draw distance, a vertical
        // offset of 32 or less, a dot product of at least -4, and a segment in view.
        if (bShouldBeVisible)
            mRenderer.enabled = true;
        else
            mRenderer.enabled = false;
    }
}
