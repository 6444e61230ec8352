/*
 * Drives the on-screen worm boss for a WormBoss mob taken from its spawn wrapper. Update picks the
 * mob's state from distance, player state and facing. On any change, SetNewState plays the
 * transition animation and resets mnStateTimer. FixedUpdate counts that timer and fires each
 * state's timed events: the dirt effect, the puke particles and hitbox, and hiding. Update also
 * moves the model toward the mob's block, turns it toward the player, runs the death animation and
 * decides whether the renderer is on.
 */
using UnityEngine;
using System;

public class WormBossUnity : MonoBehaviour
{
    public static int ATTACK_DIST = 20;
    WormBoss mob;
    public bool DestroyCalled;

    Animation mAnim;
    WormBoss.eState mMobState;
    ParticleSystem mPukeParticles;

    GameObject mGroundEffect;
    GameObject mGroundEffectLive;
    GameObject PukeBox;
    public AudioClip[] maIdle;
    SkinnedMeshRenderer mRenderer;
    SkinnedMeshRenderer mTailRenderer;


    Material mMaterial;

	void Start () {
		GameObjectWrapper wrapper = GetComponent<SpawnableObjectScript>().wrapper;
        if (wrapper == null)
            return;

		mob = wrapper.mPayload as WormBoss;
        mAnim = this.transform.GetComponent<Animation>();
        mAnim.Play("hiddenUnderground");

        mPukeParticles = this.transform.Search("PukeEffect").GetComponent<ParticleSystem>();
        mPukeParticles.SetEmissionRate(0);


		// A positive local health lets the check in Update notice, only once, when the mob's
		// health drops below zero.
		mnHealth = 50000;

        mGroundEffect = this.transform.Search("GROUND_APPEAR_DIRT_LEGACY").gameObject;
        mGroundEffect.SetActive(false);

        PukeBox = this.transform.Search("PukeBox").gameObject;
        PukeBox.SetActive(false);



        this.transform.Search("GIANT_WORM_DIRT_EXPLOSION").gameObject.SetActive(false);

        mRenderer = this.transform.Search("GIANT_WORM").GetComponent<SkinnedMeshRenderer>();
        mTailRenderer = this.transform.Search("WEAK_POINT_WORM_SPAWNER").GetComponent<SkinnedMeshRenderer>();


		// The lava variant hides beyond 128 and erupts within 96; both variants load their texture
		// onto the body and the tail.
		if ( mob.mType == MobType.WormBossLava ) {
			mob.mnHideDistance = 128;
			mob.mnEruptDistance = 96;
			mMaterial = AsyncTextureLoader.LoadMaterial(mRenderer.gameObject, "DynamicTextures/GIANT_WORM Lava", false, mMaterial);
			mMaterial = AsyncTextureLoader.LoadMaterial(mTailRenderer.gameObject, "DynamicTextures/GIANT_WORM Lava", false, mMaterial);
		}

		if ( mob.mType == MobType.WormBoss ) {
			mMaterial = AsyncTextureLoader.LoadMaterial(mRenderer.gameObject, "DynamicTextures/GIANT_WORM Surface", false, mMaterial);
			mMaterial = AsyncTextureLoader.LoadMaterial(mTailRenderer.gameObject, "DynamicTextures/GIANT_WORM Surface", false, mMaterial);
		}


		// 999 starts the player out of range, above the lava variant's hide distance of 128, so
		// the first Update puts the boss in eHiding unless the distance has changed by then.
		mob.mDistanceToPlayer = 999.0f;

		
	}

    void SpawnGroundEffect() {
        Debug.LogWarning("Groundeffect!");
        // The scene's dirt effect serves as a template: one copy is made and reused until
        // FixedUpdate hands it to ShrinkAndDestroy.
        if (mGroundEffectLive == null) {
            mGroundEffectLive = (GameObject)GameObject.Instantiate(mGroundEffect, mGroundEffect.transform.position, mGroundEffect.transform.rotation);
           
            
            
        }
        mGroundEffectLive.SetActive(true);
    }

    int mnStateTimer;
    void FixedUpdate() {



        mnStateTimer++;

        // Surfaced timeline: the dirt effect appears at tick 5, and the idle animation and puke
        // shut-off come at tick 65. Update also waits for tick 65 before idling or attacking.
        if (mMobState == WormBoss.eState.eSurfaced) {
            if (mnStateTimer == 65) {
                mAnim.CrossFade("idleBreatheHigh");

                Debug.LogWarning("WormBoss ready for attacking!");
                mPukeParticles.SetEmissionRate(0.0f);
                PukeBox.SetActive(false);
            }

            if (mnStateTimer == 5) {
                SpawnGroundEffect();

            }
        }

        // Attack timeline: the roar starts at tick 1, particles at 30 and the hitbox at 50. At 250
        // everything stops and the mob returns to eSurfaced, which Update then passes through
        // SetNewState.
        if (mMobState == WormBoss.eState.eAttacking) {
            if (mnStateTimer == 1) {
                mAnim.CrossFade("roarPukeExhaleGazHigh",0.05f);

            }
            if (mnStateTimer == 30) {
                mPukeParticles.SetEmissionRate(200);
            }
            if (mnStateTimer == 50) {
                PukeBox.SetActive(true);
            }
            if (mnStateTimer == 250) {
                mPukeParticles.SetEmissionRate(0.0f);
                PukeBox.SetActive(false);
                mob.meState = WormBoss.eState.eSurfaced;
                mnStateTimer = 0;
            }
            
        }

        if ( mMobState == WormBoss.eState.eHiding) {
            if (mnStateTimer == 150) {
                mAnim.CrossFade("hiddenUnderground");
                Debug.LogWarning("WormBoss hiding ok!");
            }
            if ( mnStateTimer == 155 ) {
                mRenderer.enabled = false;
            }
            // The live dirt copy is handed to ShrinkAndDestroy on the first hiding tick and then
            // dropped, so the next surfacing makes a new one.
            if (mGroundEffectLive != null) {
                ShrinkAndDestroy sd = mGroundEffectLive.AddComponent<ShrinkAndDestroy>();

                sd.Size = 1.0f;
                sd.ShrinkRate = 0.01f;
                mGroundEffectLive = null;

                
            }
                
        }
    }

    void SetNewState() {
        // Surfacing picks its animation by the previous state: idle after an attack, rising after
        // hiding.
        if (mob.meState == WormBoss.eState.eSurfaced) {
            if (mMobState == WormBoss.eState.eAttacking) {
                mAnim.CrossFade("idleBreatheHigh");
            }
            if (mMobState == WormBoss.eState.eHiding) {
                mAnim.CrossFade("ariseHigh");
            }
            Debug.LogWarning("WormBoss surfacing!");
            
            this.transform.Search("GIANT_WORM_DIRT_EXPLOSION").gameObject.SetActive(true);
        }

        if (mob.meState == WormBoss.eState.eHiding) {
            mAnim.CrossFade("disappearHigh");
            Debug.LogWarning("WormBoss hiding!");

            this.transform.Search("GIANT_WORM_DIRT_EXPLOSION").gameObject.SetActive(false);
            mPukeParticles.SetEmissionRate(0.0f);
            PukeBox.SetActive(false);
        } else {
            mRenderer.enabled = true;
        }

        // Recording the state here is what stops Update calling this again until the mob's state
        // changes.
        mMobState = mob.meState;

        mnStateTimer = 0;
    }
    float mrIdleSFXDebounce;

    void DoIdleSound() {
        if (mrIdleSFXDebounce > 0) {
            return;
        }

        // Idle sounds are spaced by a random 1 to 5 seconds and played at a random pitch between
        // 0.85 and 1.15.
        mrIdleSFXDebounce = UnityEngine.Random.Range(1f, 5f);
        int l = UnityEngine.Random.Range(0, maIdle.Length);
        this.GetComponent<AudioSource>().pitch = UnityEngine.Random.Range(0.85f, 1.15f);
        this.GetComponent<AudioSource>().PlayOneShot(maIdle[l]);
    }

    int mnUpdates;
    int mnHealth;
    float mrSwingTimer;
    float GravityRate;
    int mnDeadFrames;
    bool mbDoneExplodeEffect;
    void Update () {
		mnUpdates++;

        mrIdleSFXDebounce -= Time.deltaTime;

		if ( mob == null ) {
			return;
		}

        // Hiding wins whenever the player is beyond the hide distance, whatever the current state.
        if ( mob.mDistanceToPlayer > mob.mnHideDistance ) {
            mob.meState = WormBoss.eState.eHiding;
        }

		if ( mob.meState == WormBoss.eState.eHiding && mob.mDistanceToPlayer < mob.mnEruptDistance
			&& WorldScript.instance.localPlayerInstance.mPlayer.meState == PlayState.Normal) {
            mob.meState = WormBoss.eState.eSurfaced;
            mnStateTimer = 0;
        }


        if (mob.meState == WormBoss.eState.eSurfaced) {

            if (mnStateTimer > 65) {

				if ( WorldScript.instance.localPlayerInstance.mPlayer.meState == PlayState.Dead ) {
	                mob.meState = WormBoss.eState.eHiding;
				} else {

	                DoIdleSound();

	                // An attack needs 120 ticks surfaced, the player within 20 units and the right
	                // facing. The forward axis must lie within about 26 degrees (dot below -0.9)
	                // of the reversed player vector, the same direction the turning code below
	                // steers toward.
	                if (mnStateTimer > 120 && mob.mDistanceToPlayer < WormBossUnity.ATTACK_DIST) {
	                        Vector3 toPlayer = mob.mVectorToPlayer.normalized;
	                        toPlayer.y = 0;
	                        toPlayer.Normalize();
	                        float lrDot = Vector3.Dot(this.transform.forward, toPlayer);
	                        if (lrDot < -0.9f) {
	                            mob.meState = WormBoss.eState.eAttacking;
	                        }
	                }
                }
            }
        } else if (mob.meState == WormBoss.eState.eAttacking) {
            // Only logs when the hitbox is off during an attack in range; it does not change
            // state.
            if (mnStateTimer > 25 && mob.mDistanceToPlayer <= WormBossUnity.ATTACK_DIST) {
                if (PukeBox.activeSelf == false) {
					Debug.LogWarning( "Warning, boss was puking, but pukebox not active?" );
                }

            }
        }


        if (mMobState != mob.meState) {


            SetNewState();
        }

        // The death animation starts on the first dead frame, and after 600 dead Update frames the
        // object destroys itself.
        if (mob.mnHealth <= 0 || mob.meState == WormBoss.eState.eDead) {
            mnDeadFrames++;

            if (mnDeadFrames == 1) {
                mAnim.CrossFade("death",0.1f);

            }

            if ( mnDeadFrames > 600 ) {
                Debug.LogWarning( "Warning, WormBoss " + mob.mnServerID + " should have died 10 seconds ago! Destroy() was " + ( DestroyCalled ? "": "NOT ") + "called!");
                GameObject.Destroy(this.gameObject);
            }
        }
        




        // On the frame the mob's health first goes below zero, the rest of Update is skipped;
        // setting the local value to -1 makes this happen only once.
        if (mob.mnHealth < 0 && mnHealth >= 0) {
            mnHealth = -1;

            return;
        }
        // Movement runs only while the segment is in view, or on every 600th Update as a catch-up.
        if (mob.mSegment.mbOutOfView == false || mnUpdates % 600 == 0)
        {

            Vector3 target = (WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mob.mnX, mob.mnY, mob.mnZ) + mob.mBlockOffset);
            // The 0.5 offsets aim at the block's centre.
            target.x += 0.5f;
            target.y += 0.5f;
            target.z += 0.5f;

            Vector3 my = this.transform.position;

            // Horizontally the model closes a deltaTime share of the gap each frame; e.g. a 10
            // unit gap at 0.02 s moves 0.2.
            Vector3 delta = Vector3.zero;

            // Move towards our destination spot
            delta.x = my.x + (target.x - my.x) * Time.deltaTime;
            delta.z = my.z + (target.z - my.z) * Time.deltaTime;
            // Vertically it rises at rate 30. Falling starts at rate 1 and grows by deltaTime per
            // frame up to 30, so a drop speeds up over time. E.g. 2 units up at 0.02 s moves 1.2.
            float lrD = target.y - my.y;

            float lrLy = 0.0f;
            if (lrD >= 0.0f)
            {
                this.GravityRate = 1;
                lrLy = 30;
            }
            else
            {
                GravityRate += Time.deltaTime;
                lrLy = GravityRate;
                if (GravityRate > 30.0f)
                    GravityRate = 30.0f;

            }

            // snap down to the ground as we fall
            delta.y = my.y + (lrD * Time.deltaTime * lrLy);

            transform.position = delta;
            // Turning is skipped while attacking. Otherwise the rate is 1, or 0.05 when hiding,
            // plus 1 per 64 units of distance; e.g. surfaced at 32 units gives 1.5.
            if (mob.meState != WormBoss.eState.eAttacking) {

                float lrMod = 1.0f;
                if (mob.meState == WormBoss.eState.eHiding) {
                    lrMod = 0.05f;
                }

                lrMod += mob.mDistanceToPlayer / 64.0f;
                Vector3 lToPlayer = -mob.mVectorToPlayer;
                lToPlayer.y = 0;
                lToPlayer.Normalize();
                transform.forward += (lToPlayer - transform.forward) * Time.deltaTime * lrMod;
            }
		}
        // The renderer is set every frame from these checks, overriding what SetNewState and
        // FixedUpdate set. It is off beyond the draw distance, when mVectorToPlayer.y exceeds 96,
        // when the forward dot is below -4, when the segment is out of view, or when hidden past
        // tick 155.
        bool lbTurnOn = true;

        if (mob.mDistanceToPlayer > CamDetail.SegmentDrawDistance) {
            lbTurnOn = false;
        }

        if (mob.mVectorToPlayer.y > 96.0f) {
            lbTurnOn = false;
        }

        if (mob.mDotWithPlayerForwards < -4.0f) {
            lbTurnOn = false;
        }

        if (mob.mSegment.mbOutOfView) {
            lbTurnOn = false;
        }

        if (mob.meState == WormBoss.eState.eHiding && mnStateTimer > 155) {
            lbTurnOn = false;
        }

        if (lbTurnOn) {
            mRenderer.enabled = true;
        } else {
            mRenderer.enabled = false;
        }
            
	}
}
