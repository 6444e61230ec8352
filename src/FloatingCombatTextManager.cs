/*
 * Collects requests for floating text in a queue and turns them into labels. QueueText builds a
 * FloatingCombatTextQueue record and enqueues it; Update dequeues up to eight per frame and passes
 * each to SpawnText, which clones the hidden prefab and activates the copy. Update also destroys
 * labels whose mbActive has gone false and removes them from mSCTs. Start must run first, because
 * it finds the prefab, sets the static instance, and creates the list and the queue.
 */
using UnityEngine;
using System.Collections.Generic;

public class FloatingCombatTextManager : MonoBehaviour
{
    /// <summary>
    /// Set at the end of Start, once the list and the queue exist.
    /// </summary>
    public static bool Initialised = false;

    public List<FloatingCombatText> mSCTs;

    public GameObject FCTPrefab;

    public ConcurrentQueue<FloatingCombatTextQueue> mQueue;

    public static FloatingCombatTextManager instance;

    // Use this for initialization
    void Start()
    {
        if (FCTPrefab == null)
        {
            FCTPrefab = GameObject.Find("FloatingCombatTextLabel");
        }
        if(FCTPrefab == null)
        {
            Debug.LogError("FCTM unable to find FloatingCombatTextLabel!");
        }
        instance = this;
        // The template is hidden and disabled so that only its copies are ever shown.
        FCTPrefab.GetComponentInChildren<UILabel>().alpha = 0;
        FCTPrefab.GetComponentInChildren<UILabel>().gameObject.SetActive(false);
        FCTPrefab.SetActive(false);

        mSCTs = new List<FloatingCombatText>();

        mQueue = new ConcurrentQueue<FloatingCombatTextQueue>();

        Initialised = true;
    }


    /// <summary>
    /// Always instantiates a new copy, parented beside the prefab and placed far off at -999, and
    /// returns its index as the last entry of mSCTs; SpawnText uses that index straight away.
    /// </summary>
    private int GetFreeSCT()
    {
        //create a new one and pass it back
        GameObject mpNewSCT = (GameObject)(Object.Instantiate(FCTPrefab, new Vector3(-999, -999, -999), Quaternion.identity));
        mpNewSCT.transform.parent = FCTPrefab.transform.parent;
        mpNewSCT.transform.localScale = FCTPrefab.transform.localScale;
        mpNewSCT.SetActive(true);
        mSCTs.Add(mpNewSCT.GetComponent<FloatingCombatText>());

        return mSCTs.Count - 1;
    }


    /// <summary>
    /// Queues floating text at the centre of the given world cube.
    /// </summary>
    /// <param name="lnX"></param>
    /// <param name="lnY"></param>
    /// <param name="lnZ"></param>
    /// <param name="lrScale">1.0f for skybox text, 0.05f for normal text</param>
    /// <param name="lText"></param>
    /// <param name="lCol"></param>
    /// <param name="lrDuration">1.25f is standard for most things</param>
    public FloatingCombatTextQueue QueueText(long lnX, long lnY, long lnZ, float lrScale, string lText, Color lCol, float lrDuration)
    {
        // Cube coordinates are converted through the local player's frustum into Unity space, then
        // moved by half a cube on each axis to reach the cube's centre.
        Vector3 spawnPos = WorldScript.mLocalPlayer.mFrustrum.GetCoordsToUnity(lnX, lnY, lnZ);
        spawnPos.x += 0.5f;
        spawnPos.y += 0.5f;
        spawnPos.z += 0.5f;
        FloatingCombatTextQueue lFCTQ = new FloatingCombatTextQueue();

        lFCTQ.mbGravity = false;
        lFCTQ.mCol = lCol;
        lFCTQ.mrDuration = lrDuration;
        lFCTQ.mScale = lrScale;
        lFCTQ.mText = lText;
        lFCTQ.mVel = new Vector3(0, 0, 0);
        lFCTQ.mPos = spawnPos;

        mQueue.Enqueue(lFCTQ);

        // The returned record is the same object that sits in the queue, so fields set on it
        // before Update dequeues it, such as mrStartRadiusRand, are used when it spawns.
        return lFCTQ;
    }

    /// <summary>
    /// The 0.05f scale is for normal floating combat text
    /// 1.25f for a good single lasting time
    /// </summary>
    public FloatingCombatTextQueue QueueText(Vector3 l3DPos, float lrScale, string lText, Color lCol, float lrDuration)
    {
        FloatingCombatTextQueue lFCTQ = new FloatingCombatTextQueue();

        lFCTQ.mbGravity = false;
        lFCTQ.mCol = lCol;
        lFCTQ.mrDuration = lrDuration;
        lFCTQ.mScale = lrScale;
        lFCTQ.mText = lText;
        lFCTQ.mVel = new Vector3(0, 0, 0);
        lFCTQ.mPos = l3DPos;

        mQueue.Enqueue(lFCTQ);

        return lFCTQ;
    }
    public void SpawnText(Vector3 l3DPos, float lrScale, string lText, Color lCol, float lrDuration, float lrStartRadius)
    {
        int lnSCTInstance = GetFreeSCT();
        // Offsets the start by a random point on a sphere of the given radius; queued records
        // default to 0.2.
        if (lrStartRadius > 0)
        {
            l3DPos = l3DPos + Random.onUnitSphere * lrStartRadius;
        }

        mSCTs[lnSCTInstance].mPos = l3DPos;
        mSCTs[lnSCTInstance].Activate();

        // Activate may already have retired the text if its spot is behind the camera. Only a
        // still-active text receives its duration, text, colour and scale, with alpha left at 0
        // for FloatingCombatText to reveal.
        if (mSCTs[lnSCTInstance].mbActive)
        {
            mSCTs[lnSCTInstance].mrDuration = lrDuration;
            mSCTs[lnSCTInstance].transform.Search("TextLabel").gameObject.SetActive(true);
            mSCTs[lnSCTInstance].transform.Search("TextLabel").GetComponent<UILabel>().alpha = 0;
            mSCTs[lnSCTInstance].transform.Search("TextLabel").GetComponent<UILabel>().text = lText;
            mSCTs[lnSCTInstance].transform.Search("TextLabel").GetComponent<UILabel>().color = lCol;
            mSCTs[lnSCTInstance].mrScale = lrScale;
        }
    }

    // Update is called once per frame
    void Update()
    {
        // Finished texts, those with mbActive false, are destroyed and dropped from the list.
        for (int i = 0; i < mSCTs.Count; i++)
        {
            if (!mSCTs[i].mbActive)
            {
                Destroy(mSCTs[i].gameObject);
                mSCTs.RemoveAt(i);
            }
        }


        // At most eight queued texts are spawned per frame; the rest wait for later frames in
        // arrival order.
        for(int i = 0; i < 8; i++)
        {
            FloatingCombatTextQueue lFCTQ;
            if(mQueue.Count > 0)
            {
                if(mQueue.TryDequeue(out lFCTQ))
                    SpawnText(lFCTQ.mPos, lFCTQ.mScale, lFCTQ.mText, lFCTQ.mCol, lFCTQ.mrDuration, lFCTQ.mrStartRadiusRand);
            }
        }
    }
}
