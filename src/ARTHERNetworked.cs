/*
 * Keeps this object trailing a child named "Space_01" under its parent and matching the owning
 * NetworkPlayerScript's skin. Each active frame it eases facing and position toward that child and
 * copies a changed skin index.
 */
using UnityEngine;

public class ARTHERNetworked : MonoBehaviour {

    private Vector3 mPos;
    private Vector3 mForward;
    public GameObject mTrackObject;
    public NetworkPlayerScript mOwner;
    public ARTHERSkin mSkin;
    /// <summary>
    /// Starts at -1, so the first active frame applies the owner's skin unless the owner's index is
    /// also -1.
    /// </summary>
    private int mnCurrentSkin = -1;

    // Use this for initialization
    void Start () {
        mTrackObject = transform.parent.Search("Space_01").gameObject;
        if (mTrackObject == null)
        {
            Debug.LogError("ARTHER Can't find network character!");
        }
        mPos = mTrackObject.transform.position;
        mForward = mTrackObject.transform.forward;
        mOwner = transform.parent.GetComponent<NetworkPlayerScript>();

	}

    void LateUpdate()
    {
        if (!mOwner.mbActive)
        {
            return;
        }
        // Closes deltaTime of the gap each frame, so at 60 fps about 1/60 of the difference goes,
        // giving a lagging follow.
        Vector3 force = (mTrackObject.transform.forward - mForward);
        
        mForward += force * Time.deltaTime;
        transform.forward = mForward;

        // The goal is one unit above and one unit to the left of the tracked object.
        Vector3 target = mTrackObject.transform.position;
        target += Vector3.up;
        target -= mTrackObject.transform.right;
        force = (target - mPos);

        mPos += force * Time.deltaTime;
        transform.position = mPos;

        if (mOwner.mSkinControl.mnCurrentSkin != mnCurrentSkin)
        {
            Debug.Log("Network ARTHER changing skin " + mnCurrentSkin + " to owner's " + mOwner.mSkinControl.mnCurrentSkin);
            if (mSkin == null)
            {
                mSkin = gameObject.AddComponent<ARTHERSkin>();
            }
            mnCurrentSkin = mOwner.mSkinControl.mnCurrentSkin;
            mSkin.AssignSkinByName(mOwner.mSkinControl.SkinNames[mnCurrentSkin]);
        }
    }
}
