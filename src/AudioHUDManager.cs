/*
 * Plays one-shot HUD and world sound effects through three AudioSources. The first, mSource, is
 * assigned in the inspector and plays flat sounds. The other two, mMachineAudio and m3dHUDAudio,
 * are found by child name in Start and moved to a world position before each positional sound.
 * Start also publishes the component as the static instance, so callers can only reach it after
 * Start has run. Pitch is set on the shared source immediately before each PlayOneShot. Update
 * counts down three shared debounce timers and decays mrOrePitch, which together throttle repeated
 * pickup, fail, grapple, power, crafting and ore sounds.
 */
using System;
using UnityEngine;


public class AudioHUDManager : MonoBehaviour
{
    /// <summary>
    /// Scales chargeLevel into the linear part of ChargeExplosive's pitch.
    /// </summary>
    public const float   CHARGE_LINEAR_COMPONENT    = 0.25F;
    public const float   CHARGE_LINEAR_STEPS        = 10.0F;

    /// <summary>
    /// Positional source for machine, bone-break, excavator, smelter and charge sounds. It is moved
    /// to each sound's position before playing.
    /// </summary>
    private AudioSource mMachineAudio;
    /// <summary>
    /// Positional source for build, delete, rubble, grapple and glow-stick sounds.
    /// </summary>
    private AudioSource m3dHUDAudio;

    public AudioClip mBuildSFX;
    public AudioClip mDeleteSFX;
    public AudioClip[] mDeleteRubbleSFX;
    public AudioClip[] GlowStickImpactSFX;
    public AudioClip[] GrappleFireSFX;
    public AudioClip[] GrappleImpactSFX;
    public AudioClip BeaconOn;
    public AudioClip BeaconOff;

    public AudioClip ARTHER_Message_Add;
    public AudioClip ARTHER_Message_Remove;
    public AudioClip ARTHER_Message_New;

    public AudioClip mPickSFX;
    public AudioClip mToggleSFX;
    public AudioClip mHiveMindScream;

    public AudioClip mCreativeBuild;
    public AudioClip mCreativeDelete;
    public AudioClip mVocalCrafting;
    public AudioClip mPasteConfirm;

    public AudioClip mGameStart;
    public AudioClip mBlockPickup;
    public AudioClip mOrePickup;
    public AudioClip mHudClick;
    public AudioClip mHudIn;
    public AudioClip mHudOut;
    public AudioClip mHUDFail;
    public AudioClip mHUDFailAlt;
    public AudioClip mSurvivalScanner;
    public AudioClip BoneBreak;
    public AudioClip mChargeDud;
    public AudioClip mChargeExplosion;
    public AudioClip mPaintSplash;
    public AudioClip mBFL_Fire;
    public AudioClip mOrePing;
    public AudioClip mOreFound;
    /// <summary>
    /// Flat source for HUD sounds. BFLFire also moves its transform.
    /// </summary>
    public AudioSource mSource;
    public AudioClip mPowerAdd;
    public AudioClip mPowerRemove;

    public AudioClip mSmelterComplete;
    public AudioClip[] mExcavatorFire;

    public AudioClip HoloBaseActivate;
    public AudioClip DroneDock;

    public static     AudioHUDManager   instance;
    /// <summary>
    /// Set by other code. Update plays the scream once and clears the flag, so any number of sets
    /// before the next Update yield a single scream.
    /// </summary>
    public static     bool              mbHiveMindDeath;
    /// <summary>
    /// Seconds left in the power-sound debounce. AddPower and RemovePower share it.
    /// </summary>
    private           float             mrPowerDebounce;
    /// <summary>
    /// Amount subtracted from pitch in PlayerOreFound. Each ore sound raises it by 0.075 and Update
    /// shrinks it by 5% per frame.
    /// </summary>
    private           float             mrOrePitch;
    /// <summary>
    /// Seconds left in the debounce shared by PlayerOreFound, BlockPickup, HUDFail, HUDFailAlt and
    /// GrappleFire, so one of them can silence the others.
    /// </summary>
    private           float             mrGenericDebounce;
    private           float             mrCraftingVocalDebounce;

    private void Start()
    {
        // Both child objects need an AudioSource, because every positional method dereferences
        // these fields without a null check (ChargeExplosive excepted).
        mMachineAudio = transform.Search("_MachineAudioEmitter").GetComponent<AudioSource>();
        m3dHUDAudio   = transform.Search("_3DHUDSource").GetComponent<AudioSource>();

        instance = this;
    }

    public void Play( AudioClip lClip, float lrVol, float lrPitch = 1f )
    {

        mSource.pitch = lrPitch;
        mSource.PlayOneShot( lClip, lrVol );
    }

    /// <summary>
    /// Culls by squared distance, so no square root is needed. With lrDist 20 the limit is 400, and
    /// a camera 25 units away (625) plays nothing. lrVol is applied both as the source volume and
    /// as the one-shot scale, and the volume stays on the source for later calls.
    /// </summary>
    public void PlayMachineAudio( AudioClip lClip, float lrVol, float lrPitch, Vector3 lPos, float lrDist )
    {
        if (Camera.main == null)
            return;
        if ((Camera.main.transform.position - lPos).sqrMagnitude > lrDist * lrDist)
            return;
        mMachineAudio.transform.position = lPos;
        mMachineAudio.volume = lrVol;
        mMachineAudio.pitch = lrPitch;
        mMachineAudio.PlayOneShot( lClip, lrVol );
    }

    /// <summary>
    /// Plays at whatever volume the last PlayMachineAudio call left on the source.
    /// </summary>
    public void DoBoneBreak( Vector3 lPos )
    {
        mMachineAudio.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
        mMachineAudio.transform.position = lPos;

        mMachineAudio.PlayOneShot(BoneBreak, 0.95f);
     }

    public void ExcavatorFire( Vector3 lPos )
    {
        mMachineAudio.transform.position = lPos;
        mMachineAudio.pitch = UnityEngine.Random.Range(0.8f, 1.2f);

        // Random.Range with ints excludes the upper bound, so the index stays within the array.
        // The array must hold at least one clip.
        int lnClip = UnityEngine.Random.Range(0, mExcavatorFire.Length);
        mMachineAudio.PlayOneShot(mExcavatorFire[lnClip], 0.55f);
    }

    public void SmelterStamp( Vector3 lPos )
    {
        mMachineAudio.pitch = UnityEngine.Random.Range(0.85f, 1.15f);
        mMachineAudio.transform.position = lPos;

        mMachineAudio.PlayOneShot(mSmelterComplete, 0.3f);
    }


    private void Update()
    {
        // A headless server holds the generic debounce at 5 and the crafting debounce at 1 every
        // frame, which keeps the debounced methods silent. The early return also skips the scream
        // and the ore-pitch decay.
        if ( PersistentSettings.mbHeadlessServer )
        {
            mrGenericDebounce = 5f;
            mrCraftingVocalDebounce = 1f;
            mrPowerDebounce = 0f;
            return;
        }

        if( mbHiveMindDeath )
        {
            Play( mHiveMindScream, 1, 1 );

            mbHiveMindDeath = false;
        }

        // Decrementing stops once the timer goes negative, so it rests just below zero instead of
        // falling without bound like the other two timers.
        if (mrGenericDebounce >= 0f)
            mrGenericDebounce -= Time.deltaTime;
        mrPowerDebounce -= Time.deltaTime;
        mrCraftingVocalDebounce -= Time.deltaTime;
        // Decay is per frame, not per second: 0.3 becomes 0.285 after one frame.
        mrOrePitch *= 0.95f;
     }

    public void StartGame()
    {
        mSource.pitch = 1f;
        mSource.PlayOneShot( mGameStart );
    }

    public void AddPower()
    {
        // Plays only when less than 0.15 s remain, but every call re-arms the timer to 0.3. Calls
        // spaced 0.1 s apart therefore stay silent after the first, since 0.2 remains at each
        // call.
        if ( mrPowerDebounce < 0.15f )
        {
            mSource.pitch = 0.5f;
            mSource.PlayOneShot( mPowerAdd, 1f );
        }

        mrPowerDebounce = 0.3f;
    }

    public void RemovePower()
    {
        if ( mrPowerDebounce < 0.15f )
        {
            mSource.pitch = 0.5f;
            mSource.PlayOneShot( mPowerRemove, 1f );
        }

        mrPowerDebounce = 0.3f;
    }

    public void PlayerOrePing()
    {
        mSource.pitch = 1f;
        mSource.PlayOneShot( mOrePing, 1f );
    }

    /// <summary>
    /// Pitch steps down with each quick call: 1, 0.925, 0.85 and so on. After about twelve rapid
    /// calls mrOrePitch passes 0.9 and the method goes silent, though it still sets the pitch,
    /// until Update decays the value again.
    /// </summary>
    public void PlayerOreFound()
    {
        if (mrGenericDebounce > 0)
            return;
        mrGenericDebounce = 0.01f;
        mSource.pitch = 1f - mrOrePitch;
        mrOrePitch += 0.075f;
        if (mrOrePitch > 0.90f)
            return;

        mSource.PlayOneShot(mOreFound, 0.25f);
    }

    public void OrePickup()
    {
        mSource.pitch = UnityEngine.Random.Range(0.85f, 1.15f);

        mSource.PlayOneShot(mOrePickup, 0.2f);
    }

    public void BlockPickup()
    {
        if (mrGenericDebounce > 0)
            return;
        // Setting the shared debounce here also blocks PlayerOreFound, HUDFail, HUDFailAlt and
        // GrappleFire's volume for 0.1 s.
        mrGenericDebounce = 0.1f;
        mSource.pitch = UnityEngine.Random.Range(0.85f, 1.15f);

        mSource.PlayOneShot(mBlockPickup, 0.2f);
    }

    public void HUDFailAlt()
    {
        if (mrGenericDebounce > 0)
            return;
        mrGenericDebounce = 0.1f;
        mSource.pitch = UnityEngine.Random.Range(0.85f, 1.15f);

        mSource.PlayOneShot(mHUDFailAlt, 1f);
    }

    public void HUDFail()
    {
        if (mrGenericDebounce > 0)
            return;
        mrGenericDebounce = 0.1f;
        mSource.pitch = UnityEngine.Random.Range(0.85f, 1.15f);

        mSource.PlayOneShot(mHUDFail, 0.2f);
    }

    public void BFLFire( Vector3 lPos )
    {
        mSource.pitch = 1f;
        // Moves mSource itself, so later flat sounds on mSource come from this position.
        mSource.transform.position = lPos;
        mSource.PlayOneShot( mBFL_Fire, 1f );
    }

    public void PaintGunDraw()
    {
        mSource.pitch = UnityEngine.Random.Range( 0.25f, 1.25f );
        mSource.PlayOneShot( mPaintSplash, 0.5f );
    }

    public void HUDClick()
    {
        mSource.pitch = UnityEngine.Random.Range( 0.95f, 1.05f );
        mSource.PlayOneShot( mHudClick );
    }
    
    public void HUDIn()
    {
        mSource.pitch = UnityEngine.Random.Range( 0.95f, 1.05f );
        mSource.PlayOneShot( mHudIn );
    }

    public void HUDOut()
    {
        mSource.pitch = UnityEngine.Random.Range( 0.95f, 1.05f );
        mSource.PlayOneShot( mHudOut );
    }

    public void Build( Vector3 lPos )
    {
        m3dHUDAudio.transform.position = lPos;
        m3dHUDAudio.pitch = UnityEngine.Random.Range(0.95f, 1.05f);

        m3dHUDAudio.PlayOneShot( mBuildSFX );
    }

    /// <summary>
    /// Volume is 0.55 minus four times the generic debounce, floored at 0.1, and each fire adds
    /// 0.25 to that debounce. A first fire at debounce 0 plays at 0.55. A second fire in the same
    /// frame sees 0.25, giving 0.55 − 1.0, which clamps to 0.1.
    /// </summary>
    public void GrappleFire( Vector3 lPos )
    {
        float lrVol = 0.55F;
        lrVol -= (mrGenericDebounce * 4.0F);
        if (lrVol < 0.1F)
            lrVol = 0.1F;

        m3dHUDAudio.transform.position = lPos;

        int lnClip = UnityEngine.Random.Range(0, GrappleFireSFX.Length);
        m3dHUDAudio.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
        m3dHUDAudio.PlayOneShot(GrappleFireSFX[lnClip], lrVol);

        mrGenericDebounce += 0.25F;
    }


    public void GrappleImpact( Vector3 lPos )
    {
        m3dHUDAudio.transform.position = lPos;

        int lnClip = UnityEngine.Random.Range(0, GrappleImpactSFX.Length);
        m3dHUDAudio.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
        // A volume scale above 1 makes impacts louder than the source's own volume.
        m3dHUDAudio.PlayOneShot(GrappleImpactSFX[lnClip], 1.25f);
    }

    public void GlowStickImpact( Vector3 lPos )
    {
        m3dHUDAudio.transform.position = lPos;

        int lnClip = UnityEngine.Random.Range(0, GlowStickImpactSFX.Length);
        m3dHUDAudio.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
        m3dHUDAudio.PlayOneShot(GlowStickImpactSFX[lnClip], 1f);
    }

    public void DeleteRubble( Vector3 lPos )
    {
        m3dHUDAudio.transform.position = lPos;

        int lnClip = UnityEngine.Random.Range(0, mDeleteRubbleSFX.Length);
        m3dHUDAudio.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
        m3dHUDAudio.PlayOneShot( mDeleteRubbleSFX[ lnClip ], 1f );
    }

    public void Delete( Vector3 lPos )
    {
        m3dHUDAudio.transform.position = lPos;
        m3dHUDAudio.pitch = UnityEngine.Random.Range(0.9f, 1.1f);

        m3dHUDAudio.PlayOneShot( mDeleteSFX );
    }
    /// <summary>
    /// Starts three copies of the same clip at once, stacking them into one louder sound.
    /// </summary>
    public void Pick()
    {
        mSource.pitch = UnityEngine.Random.Range(0.9f, 1.1f);

        mSource.PlayOneShot( mPickSFX );
        mSource.PlayOneShot( mPickSFX );
        mSource.PlayOneShot( mPickSFX );
    }
    
    /// <summary>
    /// Layers three copies of the toggle clip, like Pick.
    /// </summary>
    public void Toggle()
    {
        mSource.pitch = UnityEngine.Random.Range(0.9f, 1.1f);

        mSource.PlayOneShot( mToggleSFX );
        mSource.PlayOneShot( mToggleSFX );
        mSource.PlayOneShot( mToggleSFX );
    }

    /// <summary>
    /// A call during the debounce only re-arms it to 0.5 s. A stream of calls less than 0.5 s apart
    /// therefore plays the vocal once, at the start.
    /// </summary>
    public void CraftingVocal()
    {
        if (mrCraftingVocalDebounce > 0)
        {
            mrCraftingVocalDebounce = 0.5f;
            return;
        }
        mrCraftingVocalDebounce = 0.5f;
        mSource.pitch = 1f;
        mSource.PlayOneShot(mVocalCrafting);
    }

    public void CreativeBuild()
    {
        mSource.pitch = 1;
        mSource.PlayOneShot( mCreativeBuild );
    }

    public void CreativeDelete()
    {
        mSource.pitch = 1;
        mSource.PlayOneShot( mCreativeDelete );
    }

    public void PasteConfirm()
    {
        mSource.pitch = 1f;
        mSource.PlayOneShot( mPasteConfirm );
    }

    public void SurvivalScanner()
    {
        mSource.pitch = 1f;
        mSource.PlayOneShot(mSurvivalScanner, 1);
    }

    public void ChargeDud( Vector3 pos )
    {
        mMachineAudio.pitch = 1;
        mMachineAudio.transform.position = pos;
        mMachineAudio.PlayOneShot(mChargeDud);
    }

    /// <summary>
    /// A chargeLevel of 0 is treated as 1, which avoids division by zero. Pitch is 2.7 −
    /// min(0.25·c, 2.5) + 1/c: c=1 gives 3.45, c=4 gives 1.95, and c=10 gives 0.3.
    /// </summary>
    public void ChargeExplosive( Vector3 pos, float chargeLevel )
    {
        if (chargeLevel == 0)
            chargeLevel = 1;
        float linear = chargeLevel * CHARGE_LINEAR_COMPONENT;
        if (linear > 2.5f)
            linear = 2.5f;

        float pitch = 2.7f - linear + 1 / chargeLevel;

        if (mMachineAudio != null)
        {
            mMachineAudio.pitch = pitch;
            mMachineAudio.transform.position = pos;
            mMachineAudio.PlayOneShot(mChargeExplosion);
        }
    }
}
