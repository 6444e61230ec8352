/*
 * Drives the visible side of a CamoBot mob each frame, reading the CamoBotMob payload that Start
 * takes from the SpawnableObjectScript wrapper. Update turns the mob's health, attack request and
 * state into animation cross-fades, a light, a power-draining effect, sounds, particles and damage
 * to the local player. It then eases the transform toward the mob's block position, with a
 * gravity-like ramp for downward moves. It hides the renderer when the mob is too far away, high
 * above, behind the player or in an out-of-view segment. The only value it writes back to the mob
 * is clearing mbRequestAttackOnPlayer.
 */
using UnityEngine;

public class CamoBotMob_Unity : MonoBehaviour
{
    CamoBotMob mob;
    Animation mAnim;
    Renderer mRenderer;
    CamoBotMob.State mState;
    GameObject AttackBlob;

    public AudioClip CamoSFX;
    public AudioClip UnCamoSFX;

    float mrSFXDebounce;
    public Light mLight;
    GameObject SuckingPowerEffect;
    
    void Start()
    {
        // If there is no wrapper, mob stays null and Update returns at once on every frame, so
        // nothing is ever driven.
        var wrapper = GetComponent<SpawnableObjectScript>().wrapper;
        if (wrapper == null)
            return;
        mob = wrapper.mPayload as CamoBotMob;
        mAnim = GetComponent<Animation>();
        // Makes the CamoBotOff clip play at four times normal speed wherever it is cross-faded to
        // later.
        mAnim["CamoBotOff"].speed = 4.0f;
        mRenderer = transform.Search("CamoBot_Mesh").GetComponent<Renderer>();
        // Until the first configured frame copies the mob's health, this value keeps the one-shot
        // death branch in Update from firing. A mob that is already dead at spawn therefore gets
        // no death effects.
        mnHealth = -999999;
        // Unknown forces the first Update to see a state change and play the matching animation,
        // unless the mob also reports Unknown.
        mState = CamoBotMob.State.Unknown;
        mLight = GetComponentInChildren<Light>();
        mLight.enabled = false;
        SuckingPowerEffect = transform.Search("SuckingPowerEffect").gameObject;
    }
    bool mbConfigured;
    int mnHealth;
    float mrSwingTimer;

    float GravityRate;
    int mnDeadFrames;
    void Update()
    {
        if (mob == null)
            return;

        if (mob.mnHealth < 0)
        {
            // Counts frames spent dead. A warning is logged every 120th frame, and after 600
            // frames a second warning is logged on every frame.
            mnDeadFrames++;

            if (mnDeadFrames % 120 == 0)
            {
                Debug.LogWarning("(UNITY)Mob has been dead for " + mob.mnDeadFrames + " LF updates");
            }

            if (mnDeadFrames > 10 * 60)
            {
                Debug.LogWarning("Warning, Ooze should have died 10 seconds ago!");

            }

            mLight.enabled = false;
        }

        if (mob.mbRequestAttackOnPlayer)
        {
            // On Easy no damage is dealt here, and the pending request is left for the swing timer
            // further down to clear.
            if (DifficultySettings.MobDifficulty != DifficultySettings.eMobDifficulty.Easy)
            {
                long lnDX = WorldScript.instance.localPlayerInstance.mPlayer.mnWorldX - mob.mnX;
                long lnDY = WorldScript.instance.localPlayerInstance.mPlayer.mnWorldY - mob.mnY;
                long lnDZ = WorldScript.instance.localPlayerInstance.mPlayer.mnWorldZ - mob.mnZ;

                mAnim.CrossFade("CamoBotAttack");
                mLight.enabled = true;

                // The offsets are in blocks and compared squared, so 8 means a reach of about 2.83
                // blocks. Offsets (2,2,0) give 8 and hit; (2,2,1) give 9 and miss.
                Vector3 Attack = new Vector3(lnDX, lnDY, lnDZ);
                if (Attack.sqrMagnitude <= 8)
                {


                    // A negative result from Hurt is treated as the player's death, which also
                    // queues the achievement.
                    if (SurvivalPowerPanel.Hurt(75, false) < 0)
                    {
                        SurvivalPlayerScript.instance.Die("CamoBots pack a real punch when injured!");

                        Achievements.UnlockAchievementDelayed(Achievements.eAchievements.eINNAFACE);

                    }

                    // Clearing the request once the hit lands means one request deals damage only
                    // once.
                    mob.mbRequestAttackOnPlayer = false;


                    mAnim.CrossFade("CamoBotOff", 0.1f);
                    mLight.enabled = false;
                }

            }


        }
        else
        {
            // With no request pending, a lit light means the attack pose is still showing, so it
            // is faded back to off.
            if (mLight.enabled)
            {
                mAnim.CrossFade("CamoBotOff", 0.1f);
                mLight.enabled = false;
            }
        }

        if (mob.mState == CamoBotMob.State.SuckingPower)
        {
            if (!SuckingPowerEffect.activeSelf)
                SuckingPowerEffect.SetActive(true);
        }
        else
        {
            if (SuckingPowerEffect.activeSelf)
            {
                SuckingPowerEffect.SetActive(false);
            }
        }

        // Fires on the first frame the mob's health is below zero; setting mnHealth to -1 stops it
        // repeating. The early return skips movement and visibility on that frame.
        if (mob.mnHealth < 0 && mnHealth >= 0)
        {
            SurvivalParticleManager.instance.OozeDeathSquirt.transform.position = transform.position;
            SurvivalParticleManager.instance.OozeDeathSquirt.Emit(250);
            mAnim.CrossFade("CamoBotOff");
            AudioSpeech3DManager.instance.AlienSquealDeath(transform.position);

            mnHealth = -1;
            return;
        }

        // The first live frame only records health; after that, each drop in health plays a splat
        // sound.
        if (!mbConfigured)
        {
            mbConfigured = true;
            mnHealth = mob.mnHealth;
        }
        else
        {
            if (mob.mnHealth < mnHealth)
            {
                mnHealth = mob.mnHealth;
                AudioSoundEffectManager.instance.DoSplatImpact(transform.position, 1);
            }
        }
        // Once the timer runs out, any pending request is dropped and the timer restarts at 5
        // seconds (0.2 × 25). A request that never comes within reach is therefore cleared.
        mrSwingTimer -= Time.deltaTime;
        if (mrSwingTimer < 0)
        {
            if (mob.mbRequestAttackOnPlayer)
            {

                mob.mbRequestAttackOnPlayer = false;
                mrSwingTimer = 0.2f * 25;
            }
        }
        mrSFXDebounce -= Time.deltaTime;
        // Animations change only on a state change. Both sounds share a 2-second debounce, so
        // quick toggling between Moving and Hiding plays at most one sound per 2 seconds.
        if (mState != mob.mState)
        {
            mState = mob.mState;
            if (mState == CamoBotMob.State.Moving)
            {
                mAnim.CrossFade("CamoBotWalk", 0.3f);
                if( mrSFXDebounce < 0)
                {
                    gameObject.GetComponent<AudioSource>().PlayOneShot(UnCamoSFX);
                    mrSFXDebounce = 2;
                }

            }
            if (mState == CamoBotMob.State.WindUp)
            {
                
                mAnim.CrossFade("CamoBotOff", 0.8f);

                
            }
            if (mState == CamoBotMob.State.Hiding)
            {
                mAnim.CrossFade("CamoBotOff", 0.1f);
                if (mrSFXDebounce < 0)
                {
                    gameObject.GetComponent<AudioSource>().PlayOneShot(CamoSFX);
                    mrSFXDebounce = 2;
                }
            }
        }
        Vector3 Desired = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mob.mnX, mob.mnY, mob.mnZ) + mob.mBlockOffset;
        Vector3 Current = transform.position;
        Vector3 Interp = Vector3.zero;
        float LerpRate = 1;

        if (mState == CamoBotMob.State.Hiding)
        {
            LerpRate = 20;
        }

        // Each frame covers deltaTime × LerpRate of the remaining gap. At 60 fps with rate 1 that
        // is about 1.7% per frame; Hiding uses 20, about a third.
        Interp.x = Current.x + (Desired.x - Current.x) * Time.deltaTime * LerpRate;
        Interp.z = Current.z + (Desired.z - Current.z) * Time.deltaTime * LerpRate;
        
        float Yspeed = Desired.y - Current.y;
        float lFallSpeed = 0;
        // Upward or level moves use a fixed rate of 30. Downward moves start at rate 1 and gain 1
        // per second up to about 30, so a fall speeds up like gravity.
        if (Yspeed >= 0)
        {
            GravityRate = 1;
            lFallSpeed = 30;
        }
        else
        {
            GravityRate += Time.deltaTime;
            lFallSpeed = GravityRate;
            if (GravityRate > 30)
                GravityRate = 30;
        }
        Interp.y = Current.y + (Yspeed * Time.deltaTime * lFallSpeed);

        transform.position = Interp;

        // Hiding turns the body quickly toward world forward; otherwise it turns toward mob.mLook
        // at a slower rate.
        if (mState == CamoBotMob.State.Hiding)
        {
            transform.forward += (Vector3.forward - transform.forward) * Time.deltaTime * 30;
        }
        else
        {
          transform.forward += (mob.mLook - transform.forward) * Time.deltaTime * 5;
        }

        // Each failed test hides the renderer. The mob itself keeps updating either way.
        bool lbVisible = true;

        if (mob.mDistanceToPlayer > CamDetail.SegmentDrawDistance)
            lbVisible = false;

        if (mob.mVectorToPlayer.y > 32)
            lbVisible = false;

        if (mob.mDotWithPlayerForwards < -4)
            lbVisible = false;

        if (mob.mSegment.mbOutOfView == true)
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
