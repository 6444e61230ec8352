/*
 * Shows a HiveMob each frame. It plays damage, death and steal particles and sounds based on the
 * mob's health and mQueuedDirectionToMind, and shrinks and then destroys the GameObject after
 * death. It also switches the renderer on or off by distance and view, using the same tests as the
 * CamoBot view. Resetting mQueuedDirectionToMind.x is its only write to the mob.
 */
using UnityEngine;

public class HiveMob_Unity : MonoBehaviour
{
    HiveMob mob;
    Animation mAnim;
    Renderer mRenderer;
    GameObject AttackBlob;

    void Start()
    {
        var wrapper = GetComponent<SpawnableObjectScript>().wrapper;
        if (wrapper == null)
            return;
        mob = wrapper.mPayload as HiveMob;
        mRenderer = GetComponentInChildren<Renderer>();
        // Because of this value, a mob that is already dead when first seen skips the death
        // effects and the achievement.
        mnHealth = -999999;
        
    }
    bool mbConfigured;
    int mnHealth;
    float mrSwingTimer;

    float GravityRate;
    int mnDeadCounter;
    void Update()
    {
        // A view with no payload destroys itself after 60 frames. mnDeadCounter is shared with the
        // shrink countdown below.
        if (mob == null)
        {
            mnDeadCounter++;
            if (mnDeadCounter > 60)
            {
                Debug.LogWarning("Orphaned Mynock comitting suicide. :(");
                Destroy(gameObject);
                return;
            }
            return;
        }
        // Scale drops by 2.5% per frame, so after 180 frames it is 0.975^180, about 1% of the
        // original, and the object is then destroyed.
        if(mob.mnHealth < 0)
        {
            mnDeadCounter++;
            transform.localScale *= 0.975f;
            if (mnDeadCounter > 180)
            {
                Destroy(gameObject);
                return;
            }
        }
        if (mob.mnHealth < 0 && mnHealth >= 0)
        {
            SurvivalParticleManager.instance.MynockImpactParticles.transform.position = transform.position;
            SurvivalParticleManager.instance.MynockImpactParticles.Emit(250);
            AudioSpeech3DManager.instance.AlienSquealDeath(transform.position);
            // Deaths at -9999, from the conveyor checks in HiveMob, skip the achievement; deaths
            // that leave health above -100, such as the -1 paths, unlock it.
            if(mob.mnHealth > -100)
                Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eMynockKilled);
            mnHealth = -1;
            return;
        }
        if (mob.mState == HiveMob.State.Dead)
            return;
        if (mob.mnHealth < 0 && mnHealth < 0)
            return; // already done the death emitting
        if (!mbConfigured)
        {
            mnHealth = mob.mnHealth;
            mbConfigured = true;
        }
        else
        {
            // Each drop in health plays a quieter splat and a small burst of 25 particles, against
            // 250 at death.
            if (mob.mnHealth < mnHealth)
            {
                mnHealth = mob.mnHealth;
                AudioSoundEffectManager.instance.DoSplatImpact(transform.position, 0.25f);
                SurvivalParticleManager.instance.MynockImpactParticles.transform.position = transform.position;
                SurvivalParticleManager.instance.MynockImpactParticles.Emit(25);
            }
        }

        // The effect plays at most once per queued steal, because the sentinel is written back
        // right after emitting.
        if(mob.mQueuedDirectionToMind.x != -999.9f)
        {

            SurvivalParticleManager.instance.MynockStealEffect.transform.position = transform.position;
            SurvivalParticleManager.instance.MynockStealEffect.transform.forward = mob.mQueuedDirectionToMind;
            SurvivalParticleManager.instance.MynockStealEffect.Emit(50);

            mob.mQueuedDirectionToMind.x = -999.9f;
        }
        bool lbVisible = true;

        if (mob.mSegment.mbOutOfView == true)
            lbVisible = false;
        if (mob.mDistanceToPlayer > CamDetail.SegmentDrawDistance)
            lbVisible = false;

        if (mob.mVectorToPlayer.y > 32)
            lbVisible = false;

        if (mob.mDotWithPlayerForwards < -4)
            lbVisible = false;

        if(lbVisible)
        {
            mRenderer.enabled = true;
        }
        else
        {
            mRenderer.enabled = false;
        }
    }
}
