/*
 * Plays voice lines through the AudioSource on this GameObject, throttled by three countdown
 * timers that Update lowers by frame time without bound. Structure complete, base destroyed, base
 * under attack and low energy all share LE_Damper, so any one of them silences all four for 6 s.
 * Recharge lines have their own 15 s damper. Storage-hopper lines use SH_Damper only to choose
 * between short and long clips.
 */
using System;
using UnityEngine;


public class AudioSpeechManager : MonoBehaviour
{
    public AudioClip    SH_Locked_Short;
    public AudioClip    SH_Locked_Long;

    public AudioClip    SH_RemoveOnly_Short;
    public AudioClip    SH_RemoveOnly_Long;

    public AudioClip    SH_AddRemove_Short;
    public AudioClip    SH_AddRemove_Long;

    public AudioClip    SH_AddOnly_Short;
    public AudioClip    SH_AddOnly_Long;

    public AudioClip[]  LowEnergy;

    public AudioClip    UpgradeComplete;
    public AudioClip    StructureComplete;

    public AudioClip[]  BaseUnderAttack;
    public AudioClip[]  BaseDestroyed;

    public AudioClip[]  Recharging;

    public static AudioSpeechManager   instance;

    private AudioSource mSource;

    private float Charge_Voice_Damper      = 0;
    /// <summary>
    /// Positive means a hopper line played within the last 5 s.
    /// </summary>
    private float SH_Damper                = 0;
    private float LE_Damper                = 0;

    public void Play( AudioClip lClip, float lrVol )
    {
        mSource.pitch = 1F;
        mSource.PlayOneShot( lClip, lrVol );
    }

    public void PlayStructureComplete()
    {
    	if (LE_Damper > 0)
            return;
        LE_Damper = 6f;
        // The 0.85 volume stays on the source, so every later line, recharge included, is scaled
        // by it too.
        mSource.volume = 0.85f;
        mSource.pitch = 1.0F;
        Play(StructureComplete, 0.5F);
    }

    public void PlayBaseDestroyed()
    {
        if (LE_Damper > 0)
            return;
        LE_Damper = 6f;
        // Random.Range with ints excludes Length, and the array must not be empty.
        int lnClip = UnityEngine.Random.Range(0, BaseDestroyed.Length);
        mSource.volume = 0.85f;
        mSource.pitch = 1.0F;
        Play(BaseDestroyed[lnClip], 0.5F);
    }

    public void PlayBaseAttack()
    {
        if (LE_Damper > 0)
            return;
        LE_Damper = 6f;
        int lnClip = UnityEngine.Random.Range(0, BaseUnderAttack.Length);
        mSource.volume = 0.85f;
        mSource.pitch = 1.0F;
        Play(BaseUnderAttack[lnClip], 0.75F);
    }

    public void PlayLowEnergy()
    {
        if (LE_Damper > 0)
            return;
        LE_Damper = 6f;
        int lnClip = UnityEngine.Random.Range(0, LowEnergy.Length);
        mSource.volume = 0.85f;
        mSource.pitch = 1.0F;
        Play(LowEnergy[lnClip], 0.5F);
    }

    public void PlayARTHERRecharge()
    {
        if (Charge_Voice_Damper > 0)
            return;
        int lnClip = UnityEngine.Random.Range(0, Recharging.Length);
        Play(Recharging[lnClip], 1F);
        // Armed only after playing, so a line plays at most once per 15 s.
        Charge_Voice_Damper = 15f;
    }


    private void Start()
    {
        mSource = GetComponent<AudioSource>();

        instance = this;
    }

    private void Update()
    {
        SH_Damper            -= Time.deltaTime;
        LE_Damper            -= Time.deltaTime;
        Charge_Voice_Damper  -= Time.deltaTime;
    }

    /// <summary>
    /// A call within 5 s of the previous one plays the short clip; otherwise it plays the long one.
    /// Both paths re-arm the damper to 5 s, so calls every 2 s keep getting short clips. It calls
    /// PlayOneShot directly, so pitch is not reset. A permission value outside the four tested
    /// plays nothing but still re-arms the damper.
    /// </summary>
    public void UpdateStorageHopper( StorageHopper.ePermissions lePermissions )
    {
        float lrVol = 1F;
        if ( SH_Damper > 0 )
        {
            SH_Damper = 5;
            if (lePermissions == StorageHopper.ePermissions.Locked)
                mSource.PlayOneShot( SH_Locked_Short, lrVol );
            if (lePermissions == StorageHopper.ePermissions.AddOnly)
                mSource.PlayOneShot( SH_AddOnly_Short, lrVol );
            if (lePermissions == StorageHopper.ePermissions.AddAndRemove)
                mSource.PlayOneShot( SH_AddRemove_Short, lrVol );
            if (lePermissions == StorageHopper.ePermissions.RemoveOnly)
                mSource.PlayOneShot( SH_RemoveOnly_Short, lrVol );
         }
        else
        {
            SH_Damper = 5;
            if (lePermissions == StorageHopper.ePermissions.Locked)
                mSource.PlayOneShot( SH_Locked_Long, lrVol );
            if (lePermissions == StorageHopper.ePermissions.AddOnly)
                mSource.PlayOneShot(SH_AddOnly_Long, lrVol);
            if (lePermissions == StorageHopper.ePermissions.AddAndRemove)
                mSource.PlayOneShot(SH_AddRemove_Long, lrVol);
            if (lePermissions == StorageHopper.ePermissions.RemoveOnly)
                mSource.PlayOneShot(SH_RemoveOnly_Long, lrVol);
        }
    }
}
