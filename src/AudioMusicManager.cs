/*
 * Starts a random music clip when the weather system's hour counter reaches 5 or 17, and at those
 * hours in survival mode also calls the pet's SunRise or SunSet. Left Shift+M toggles music and
 * marks settings dirty. A 300-second debounce stops a new track within five minutes of the last.
 * Awake activates the assigned weather object when no weather instance exists, because Update
 * reads that instance every frame.
 */
using System;
using UnityEngine;


public class AudioMusicManager : MonoBehaviour
{
    public GameObject Unistorm;

    public AudioClip[]  maMusic;

    public AudioSource      mMusicSource;
    /// <summary>
    /// Starts at 0, so the first frame with a different hour counts as a change.
    /// </summary>
    private int             mnPrevHour;
    private float           mrMusicDebounce   = 0f;

    private void Awake()
    {
        if ( UniStormWeatherSystem_C.instance == null )
            Unistorm.SetActive( true );
    }

    private void StartRandomMusic()
    {
        if (PersistentSettings.MusicEnabled == false)
            return;
        if (mrMusicDebounce > 0F)
            return;
        int lnSeason = UnityEngine.Random.Range(0, maMusic.Length);
        mMusicSource.PlayOneShot(maMusic[lnSeason], 0.5F);
        // 5 × 60 = 300 seconds before another track may start.
        mrMusicDebounce = 5.0F * 60.0F;
    }

    private void Update()
    {
        // A headless server forces music off on every frame.
        if (PersistentSettings.mbHeadlessServer)
        {
            PersistentSettings.MusicEnabled = false;
            mMusicSource.volume = 0.0F;
        }

        if (Input.GetKey(KeyCode.LeftShift))
        {
            if (Input.GetKeyDown(KeyCode.M))
            {
                PersistentSettings.MusicEnabled = !PersistentSettings.MusicEnabled;
                if (PersistentSettings.MusicEnabled == true)
                {
                    mMusicSource.volume = 1F;
                    // Clearing the debounce lets a track start at once on re-enable.
                    mrMusicDebounce = 0F;
                    StartRandomMusic();
                }
                else
                {
                    // A maximum debounce blocks StartRandomMusic until music is turned on again.
                    mrMusicDebounce = float.MaxValue;
                    mMusicSource.volume = 0F;
                }
                DiskThread.MarkSettingsDirty();
            }
        }

        mrMusicDebounce -= Time.deltaTime;
        int lnHour = (int)UniStormWeatherSystem_C.instance.hourCounter;
        // Comparing with the previous hour fires each hour's actions once, not on every frame of
        // that hour.
        if (mnPrevHour != lnHour)
        {
            mnPrevHour = lnHour;
            if (lnHour == 05)
            {
                StartRandomMusic();
                if (WorldScript.meGameMode == eGameMode.eSurvival && ARTHERPetSurvival.instance != null)
                    ARTHERPetSurvival.instance.SunRise();
            }
            if (lnHour == 17)
            {
                StartRandomMusic();
                if (WorldScript.meGameMode == eGameMode.eSurvival && ARTHERPetSurvival.instance != null)
                    ARTHERPetSurvival.instance.SunSet();
            }
        }
    }

}
