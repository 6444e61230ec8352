/*
 * Plays a crystal's sound after the player's scanner ping, fades it over time and reports the
 * nearest sounding crystal and its colour to OreScannerControl. LowFrequencyUpdate refreshes the
 * player distance every third update. UnityUpdate turns that distance into pitch, audio priority
 * and the scanner report. SpawnGameObject and DropGameObject manage the model whose AudioSource
 * UnityUpdate links to.
 */
using UnityEngine;
public class CrystalEntity : SegmentEntity
{
    float mrResonanceVolume;
    ushort mValue;
    byte flags;
    private int mnLFUpdates = 0;
    bool mbLinkedToGO;

    public CrystalEntity(Segment segment, long x, long y, long z, byte flags, ushort lValue): 
    base( eSegmentEntity.Crystal_Entity, x, y, z, Vector3.zero, segment)
    {
        mbNeedsLowFrequencyUpdate = true;
        mbNeedsUnityUpdate = true;

        this.flags = flags;
        mValue = lValue;
        // Seeds the counter from the coordinates to stagger refreshes between crystals. C#
        // remainders keep the sign, so each term is -2..2. Example: x 4, y 5, z -1 gives 2, so the
        // first update makes 3 and refreshes at once.
        mnLFUpdates = (int)(x % 3) + (int)(y % 3) + (int)(z % 3);
    }
    public override void DropGameObject()
    {
        SpawnableObjectManagerScript.instance.ClearObject(mWrapper);
        mWrapper = null;

        base.DropGameObject();

        // Cleared so UnityUpdate links and silences the next spawned object.
        mbLinkedToGO = false;
    }
    public override void LowFrequencyUpdate()
    {
        mnLFUpdates++;
        if (mnLFUpdates % 3 == 0)
        {
            UpdatePlayerDistanceInfo();
        }
    }
    public override void UnityUpdate()
    {
        // The sound starts muted and stopped on the first frame with a live object, so it only
        // plays after a ping.
        if (!mbLinkedToGO)
        {
            if (mWrapper == null || !mWrapper.mbHasGameObject)
            {
                return;
            }

            mbLinkedToGO = true;
            mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().volume = 0;
            mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().enabled = false;
            mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().Stop();
        }

        // Outside survival mode the audio is forced off every frame and the scanner is never fed.
        if (WorldScript.meGameMode != eGameMode.eSurvival)
        {
            mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().enabled = false;
            mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().Stop();
            mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().volume = 0;
            return;
        }

        if (mrResonanceVolume > 0.0f)
        {
            // Report back our values to the ore scanner:
            if (mDistanceToPlayer< OreScannerControl.CrystalDistance)
            {
                OreScannerControl.CrystalDistance = mDistanceToPlayer;
                if (mValue ==0)
                {
                    OreScannerControl.TargetCrystalGlowColour = new Color(0.8f, 0.85f, 1.0f);
                }
                if (mValue == 1)
                {
                    OreScannerControl.TargetCrystalGlowColour = new Color(0.2f, 0.85f, 0.1f);
                }
                if (mValue == 2)
                {
                    OreScannerControl.TargetCrystalGlowColour = new Color(1.0f, 0.05f, 0.2f);
                }
                if (mValue == 3)
                {
                    OreScannerControl.TargetCrystalGlowColour = new Color(0.1f, 0.85f, 1.0f);
                }
                if (mValue == 4)
                {
                    OreScannerControl.TargetCrystalGlowColour = new Color(0.8f, 0.85f, 0.2f);
                }
                if (mValue == 5)
                {
                    OreScannerControl.TargetCrystalGlowColour = new Color(0.9f, 0.15f, 1.0f);
                }
            }


            // Losing one hundredth per second of frame time, a volume of 1 fades out over 100
            // seconds.
            mrResonanceVolume -= Time.deltaTime / 100.0f;
            mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().volume = mrResonanceVolume;

            // The pitch target is 4 minus distance/32, e.g. 2.75 at 40 units and 0 at 128,
            // approached by a deltaTime fraction of the gap each frame.
            float goalPitch = 4.0f - ((mDistanceToPlayer) / 32.0f);
            mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().pitch += (goalPitch - mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().pitch) * Time.deltaTime;

            // Works out to twice the distance (40 units gives 80), clamped at 255 and forced to
            // 255 beyond 96 units. A lower Unity priority value is more important, so near
            // crystals keep their sound.
            float goalPriority = 4.0f - goalPitch;
            goalPriority *= 64;
            if (goalPriority > 255)
            {
                goalPriority = 255;
            }
            if (mDistanceToPlayer > 96)
            {
                goalPriority = 255;
            }
            mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().priority = (int)goalPriority;

            if (mrResonanceVolume <= 0.0f)
            {
                mrResonanceVolume = 0.0f;
                mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().volume = 0;
                mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().enabled = false;
                mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().Stop();
            }
        }
        // A ping lifts the volume to 1 minus TimeSincePing while that value is positive and above
        // the current level. Playback restarts only when the level had fallen below 0.1.
        float scan = 1.0f - SurvivalPlayerScript.TimeSincePing;
        if (scan > 0.0f && scan > mrResonanceVolume)
        {
            // Start playing again:
            if (mrResonanceVolume < 0.1f)
            {
                
                mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().enabled = true;
                mWrapper.mGameObjectList[0].gameObject.GetComponent<AudioSource>().Play();
            }
            mrResonanceVolume = scan;
        }
    }
    public override void SpawnGameObject()
    {
        // Unknown mValue values keep the diamond model.
        SpawnableObjectEnum objectType = SpawnableObjectEnum.Crystal_Diamond;

        if (mValue==0)
        {
            objectType = SpawnableObjectEnum.Crystal_Diamond;
        }
        if (mValue == 1)
        {
            objectType = SpawnableObjectEnum.Crystal_Emerald;
        }
        if (mValue == 2)
        {
            objectType = SpawnableObjectEnum.Crystal_Ruby;
        }
        if (mValue == 3)
        {
            objectType = SpawnableObjectEnum.Crystal_Sapphire;
        }
        if (mValue == 4)
        {
            objectType = SpawnableObjectEnum.Crystal_Topaz;
        }
        if (mValue == 5)
        {
            objectType = SpawnableObjectEnum.Crystal_Sugilite;
        }

        mWrapper = SpawnableObjectManagerScript.instance.SpawnObject(eGameObjectWrapperType.StaticModel, objectType, mnX, mnY, mnZ, flags, null);
    }
}
