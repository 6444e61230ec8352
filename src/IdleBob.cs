/*
 * Keeps the laser drill model placed and aimed in front of its parent. Update swaps which drill
 * head is shown from the grappling-hook state and build-gun tier, turns the model toward the
 * selected block face, and emits one guide burst per build or Fire2 press. FixedUpdate then places
 * the model at mOffset from the parent, pushed back by the recoil value Update sets and decays.
 */
using UnityEngine;

public class IdleBob : MonoBehaviour
{
    private float mrIdleDelay;
    static public bool DidSuccessfulBuild;
    public ParticleSystem ShootParticles;
    public ParticleSystem BuildImpactParticles;
    public GameObject BuildLight;

    private bool mbIdleAnim;

    public Vector3 mOffset = new Vector3(0.53f, -0.5f, 0.61f);
	private float mrTimeSinceShoot;
    private int mnUpdates;
    private bool mbShoot = false;

    public ParticleSystem mBuildGuide;
    public ParticleSystem mDeleteGuide;
    
    void Start()
    {
        mbIdleAnim = true;
        BuildLight = GameObject.Find("Build Light");
        mBuildGuide = transform.Search("BuildGuide").GetComponent<ParticleSystem>();
        mDeleteGuide = transform.Search("DeleteGuide").GetComponent<ParticleSystem>();
    }

    bool mbGrappleAttached = false;

    GameObject MK1Head;
    GameObject MK2Head;
    bool mbPlayerHasMK2 = false;

    void Update()
    {
        // True only while the grappling hook is put away; the head is shown in that state and
        // hidden otherwise.
        bool lbHideMK2Head = SurvivalGrapplingHook.meState == SurvivalGrapplingHook.eGrappleState.ePutAway;

        // Runs only when the grapple state or build-gun tier differs from the last values stored
        // below, so heads toggle and the launch effect emits only on those transitions.
        if (mbGrappleAttached != lbHideMK2Head || mbPlayerHasMK2 != PlayerInventory.mbPlayerHasMK2BuildGun)
        {
            if (MK1Head == null)
            {
                MK1Head = transform.Search("Laser Drill MkI").Search("Laser Drill Head").gameObject;                
            }

            if (MK2Head == null)
            {
                MK2Head = transform.Search("Laser Drill MK2").Search("Laser Drill Head").gameObject;                
            }

            MK1Head.SetActive(false);
            MK2Head.SetActive(false);

            if(PlayerInventory.mbPlayerHasMK2BuildGun)
            {
                MK2Head.SetActive(lbHideMK2Head);
            }
            else
            {
                MK1Head.SetActive(lbHideMK2Head);
            }
            
            // mbGrappleAttached still holds the previous state here, so this fires when the hook
            // leaves the put-away state.
            if (mbGrappleAttached && !lbHideMK2Head)
            {
                ParticleSystem lPS;

                if(PlayerInventory.mbPlayerHasMK2BuildGun)
                {
                    lPS = MK2Head.transform.parent.transform.Search("Launch Effect").GetComponent<ParticleSystem>();
                }
                else
                {
                    lPS = MK1Head.transform.parent.transform.Search("Launch Effect").GetComponent<ParticleSystem>();
                }

                int lnCount = (int)CamDetail.FPS * 3;
                
                lPS.Emit(lnCount);
            }

            mbPlayerHasMK2 = PlayerInventory.mbPlayerHasMK2BuildGun;

            mbGrappleAttached = lbHideMK2Head;
        }



        // Decays recoil per frame: 1 becomes 0.9, then 0.81, about 0.35 ten frames on. It runs
        // before the early returns, so recoil fades even when building is blocked.
        mrTimeSinceShoot *= 0.9f;

        if (!UIManager.AllowBuilding)
        {
            return;
        }

        if (WeaponSelectScript.meActiveWeapon != eWeaponType.eLaserDrill)
        {
            return;
        }

        Vector3 lAimForward;

        // With no selected block, or one closer than 2, the drill points along the player's
        // forward instead.
        if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockSegment == null || WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.CurrentDistance < 2)
        {
            lAimForward = WorldScript.instance.localPlayerInstance.mForwards; 
        }
        else
        {
            Vector3 lDiff = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectFacePos - WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos;
            Vector3 lTarget = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockPos;
            lTarget += new Vector3(0.5f, 0.5f, 0.5f);
            // Aims between the block centre and the selected face by adding half the face offset
            // to the centre.
            lTarget += lDiff * 0.5f;
            lAimForward = lTarget - transform.position;
            lAimForward.Normalize();

            // Caps steep aims: y is clamped and the flattened player forward added before
            // renormalising, so (0,1,0) becomes about (0,0.648,0.762).
            if (lAimForward.y > 0.85f)
            {
                lAimForward.y = 0.85f;

                Vector3 lForwards = WorldScript.instance.localPlayerInstance.mPlayer.mForward;
                lForwards.y = 0.0f;
                lForwards.Normalize();

                lAimForward += lForwards;
            }
            if (lAimForward.y < -0.85f)
            {
                lAimForward.y = -0.85f;

                Vector3 lForwards = WorldScript.instance.localPlayerInstance.mPlayer.mForward;
                lForwards.Normalize();
                lForwards.y = 0.0f;

                lAimForward += lForwards;
            }


            lAimForward.Normalize();
        }

        // Moves forward deltaTime/2 of the way toward the aim each frame, about 0.008 at 60 frames
        // per second.
        transform.forward += (lAimForward - transform.forward) * (Time.deltaTime/ 2f);

        // The static flag is cleared when seen, so each set gives at most one build-guide burst;
        // mbShoot blocks more bursts until a frame has neither a build nor Fire2.
        if (DidSuccessfulBuild)
        {
            DidSuccessfulBuild = false;            

            if(!mbShoot)
            if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockSegment != null)
            {
                mrTimeSinceShoot = 1;
                mBuildGuide.Emit((int)CamDetail.FPS * 2);
                mbShoot = true;
            }
        }
        else if (Input.GetButton("Fire2"))
        {
            if(!mbShoot)
            if (WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectBlockSegment != null)
            {               
                mrTimeSinceShoot = 1;
                mDeleteGuide.Emit((int)CamDetail.FPS * 2);
                mbShoot = true;
            }

        }
        else
        {
            mbShoot = false;
        }


    }

    void FixedUpdate()
    {
        // A mrTimeSinceShoot of 1 pulls the model 0.2 units back along its forward.
        Vector3 lPos = transform.parent.position;
        lPos += transform.forward * mOffset.z;
        lPos += transform.right * mOffset.x;
        lPos += transform.up * mOffset.y;
        lPos -= transform.forward * mrTimeSinceShoot * 0.2f;
        transform.position = lPos;
    }
}
