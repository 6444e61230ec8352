/*
 * Drives one floating text label. Activate resets it and checks that the spot is in front of the
 * camera; each Update then reveals it one frame later, lifts it upward, fades it during its last
 * half second, and projects it from the game camera onto the UI camera, shrinking it with depth.
 * Clearing mbActive marks it finished for FloatingCombatTextManager, and the GameObjects are
 * switched off on the following frame.
 */
using UnityEngine;

public class FloatingCombatText : MonoBehaviour
{
    public Vector3 mPos;
    private UILabel mLabel;
    public float mrDuration;
    public bool mbActive = false;
    public float mrScale = 1.0f;

    /// <summary>
    /// Shared by every instance and looked up once, by layer, in the first Activate.
    /// </summary>
    private static Camera mGameCamera;
    private static Camera mUICamera;
    private int mnUpdates;
    private bool mbDeactivateOnNextFrame;
    // Use this for initialization

    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        // Deferred shutdown: the previous frame marked the text done, and here its label and its
        // own object are switched off.
        if (mbDeactivateOnNextFrame)
        {
            mLabel.gameObject.SetActive(false);
            gameObject.SetActive(false);
            mbActive = false;
            mbDeactivateOnNextFrame = false;
            return;
        }
        if (!mbActive)
            return;

        mrDuration -= Time.deltaTime;
        if (mrDuration <= 0)
        {
            mbActive = false;
            mLabel.alpha = 0;
            mbDeactivateOnNextFrame = true;
            return;
        }

        // Activate leaves mnUpdates at 0, so the first frame only counts and returns; the second
        // frame shows the label at mPos, and motion starts.
        if (mnUpdates == 1)
        {
            mLabel.alpha = 1;
            mLabel.gameObject.SetActive(true);
            transform.position = mPos;
        }
        mnUpdates += 1;
        if (mnUpdates == 1)
        {
            return;
        }
        transform.localPosition += new Vector3(0, Time.deltaTime * 90, 0);
        if (mrDuration < 0.5f)
        {
            // Alpha falls by 2 per second, so a fully visible label fades out over the final 0.5
            // seconds.
            mLabel.alpha -= Time.deltaTime * 2;
        }

        // The position goes through the game camera's viewport into the UI camera's world space; z
        // is the remaining depth, and below 0.25 the text is hidden.
        Vector3 relativePos = mGameCamera.WorldToViewportPoint(transform.position);
        Vector3 relativeSize = mUICamera.ViewportToWorldPoint(relativePos);
        if (relativeSize.z < 0.25f)
        {
            relativeSize.x = -999999;
            mLabel.alpha = 0;
            mLabel.gameObject.SetActive(false);
            mbDeactivateOnNextFrame = true;
            mbActive = false;
            return;
        }
        // Scale shrinks linearly with depth: a z of 32 gives 0.5, and past 56 the value drops
        // under 0.125 and the text ends.
        float lScale = 1-relativeSize.z / 64;
        if(lScale < 0.125f)
        {
            lScale = 0;
            mbDeactivateOnNextFrame = true;
            mbActive = false;
        }
        lScale *= mrScale;
        mLabel.cachedGameObject.transform.localScale = new Vector3(lScale, lScale, lScale);
        relativeSize.z = 0;
        mLabel.transform.position = relativeSize;
        UIManager.ForceNGUIUpdate = 0.1f;
    }

    public void Activate()
    {
        gameObject.SetActive(true);
        transform.Search("TextLabel").gameObject.SetActive(true);
        if (mLabel == null)
        {
            mLabel = gameObject.GetComponentInChildren<UILabel>();
        }
        if (mLabel == null)
        {
            Debug.LogError("Error, gameobject " + name + " has no UI label attached to it, and FloatingCombatText will not work!");
        }
        mLabel.alpha = 0;
        mbActive = true;
        mnUpdates = 0;
        mbDeactivateOnNextFrame = false;
        mLabel.cachedGameObject.transform.localScale = Vector3.zero;

        if (mGameCamera == null)
        {
            mGameCamera = NGUITools.FindCameraForLayer(gameObject.layer);
        }
        if (mUICamera == null)
        {
            mUICamera = NGUITools.FindCameraForLayer(mLabel.gameObject.layer);
        }

        // A target behind the camera (negative depth) is switched off at once instead of being
        // shown.
        Vector3 relativePos = mGameCamera.WorldToViewportPoint(mPos);
        Vector3 relativeSize = mUICamera.ViewportToWorldPoint(relativePos);
        if (relativeSize.z < 0)
        {
            mbDeactivateOnNextFrame = true;
            mbActive = false;
            mLabel.gameObject.SetActive(false);
            gameObject.SetActive(false);
            return;
        }
    }

}
