/*
 * Animates the laser drill model: a slow sway every frame, plus a one-shot clip started through
 * StartAnim on Pick, Fire2 or Fire1, after which Update blends back to idle once the StartAnim
 * delay runs out. Fire1 on a selected block also draws a particle beam, flashes the build light
 * and emits impact particles.
 */
using UnityEngine;

public class LaserDrillAnim : MonoBehaviour
{
    public Vector3 mOffset = new Vector3(0.53f, -0.5f, 0.61f);

    public AnimationClip IdleAnim;
    public AnimationClip PickAnim;
    public AnimationClip BuildAnim;
    public AnimationClip DeleteAnim;
    public AnimationClip InvalidBuildAnim;
    public Animation mAnimation;
    private float mrIdleDelay;
    public ParticleSystem ShootParticles;
    public ParticleSystem BuildImpactParticles;
    public GameObject BuildLight;

    private bool mbIdleAnim;
    private float mrTimeSinceShoot;
    private int mnUpdates;
    private bool mbShoot = false;
    
    private bool mbBuildtoMeActive=false;

    void Start()
    {
        mbIdleAnim = true;
        BuildLight = GameObject.Find("Build Light");
    }

    void Update()
    {
        mrIdleDelay-= Time.deltaTime;

        mnUpdates++;
        Vector3 lRot;
        lRot = new Vector3();
        // Three sines of the update count with periods of about 5650, 940 and 750 frames give an
        // irregular drift, at most 0.25 degrees per second on each axis.
        lRot.z = Mathf.Sin(mnUpdates/900f)*Time.deltaTime*0.25f;
        lRot.x = Mathf.Sin(mnUpdates / 150f) * Time.deltaTime*0.25f;
        lRot.y = Mathf.Sin(mnUpdates / 120f) * Time.deltaTime*0.25f;
        transform.Rotate(lRot);

        mrTimeSinceShoot *= 0.9f;

        if (!UIManager.AllowBuilding)
        {
            return;
        }

        if (WeaponSelectScript.meActiveWeapon != eWeaponType.eLaserDrill)
        {
            return;
        }

        // Pick, Fire2 and Fire1 are checked in that order and each needs mbShoot false, so the
        // first held button claims the shot; mbShoot clears only once all three are released.
        if(Input.GetButton("Pick"))
        {
            if(!mbShoot)
            {
                mbShoot=true;
                StartAnim(PickAnim.name,0.1f);
            }
        }

        if(Input.GetButton("Fire2"))
        {
            if(!mbShoot)
            {
                mbShoot=true;
                StartAnim(DeleteAnim.name,0.1f);
            }
        }

        if (Input.GetButton("Fire1") && !mbShoot)
        {
            if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockSegment != null)
            {
                mrTimeSinceShoot = 1;

                Vector3 lPos = transform.position;
                Vector3 lTarget = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos+ new Vector3(0.5f, 0.5f, 0.5f); 
                Vector3 lDir = lTarget-lPos;
                lDir.Normalize();
                ShootParticles.transform.forward = lDir;
                
                Vector3 lIterator = lPos;
                // One burst per unit step along the beam: a CurrentDistance of 4.3 gives steps 0
                // to 4, five bursts.
                for(int cn=0;cn<WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.CurrentDistance;cn++)
                {
                    ShootParticles.transform.position = lIterator;
                    ShootParticles.Emit(10);
                    lIterator += lDir;
                }

                mbShoot=true;
                // Puts the light one unit back from the block centre toward the drill.
                BuildLight.transform.position = lTarget - lDir;
                BuildLight.GetComponent<LightFadeIntensity>().Reset(8);
                BuildImpactParticles.transform.position = lTarget;
                BuildImpactParticles.Emit(50);
                
                if (mbIdleAnim)
                {
                    StartAnim(BuildAnim.name,1);
                }
            }
            else
            {
                StartAnim(InvalidBuildAnim.name,0.2f);
            }
        }

        if(!Input.GetButton("Fire1") && !Input.GetButton("Fire2") && !Input.GetButton("Pick"))
        {
            mbShoot=false;
        }

        // Returns to idle once the StartAnim delay, such as 0.1 seconds after Pick, has elapsed.
        if (!mbIdleAnim && mrIdleDelay < 0)
        {
            mAnimation.Blend(IdleAnim.name, 1, 0.25f);
            mbIdleAnim = true;
        }

        if(PlayerBuildToMeScript.mbBuild2MeActive && !mbBuildtoMeActive)
        {
            StartAnim("LD_OpenIdle",0.1f);
            mbBuildtoMeActive=true;
        }

        if(!PlayerBuildToMeScript.mbBuild2MeActive && mbBuildtoMeActive)
        {
            mbIdleAnim=false;
            // A delay of -1 makes the idle check above fire on the next Update, since it runs
            // before this block.
            mrIdleDelay=-1.0f;
            mbBuildtoMeActive=false;
        }
    }

    void StartAnim(string lStr,float lrIdleDelay)
    {
        mbIdleAnim = false;
        mrIdleDelay = lrIdleDelay;
        // The clip blends toward weight 10 over 0.125 seconds; the idle blend uses weight 1 over
        // 0.25 seconds.
        mAnimation.Blend(lStr, 10, 0.125f);
    }
}
