/*
 * Shows or hides one terrain segment's mesh based on the local player's distance and view
 * direction, and animates the mesh into place. Each Update fades a magma light and applies the
 * vertical offset YMod to the rest position captured in Awake. It shrinks YMod while the segment
 * is in range or grows it while out of range. It then measures distance to decide range, culls
 * distant segments outside the player's view, and writes the distance and visibility back to the
 * Segment. The renderer is enabled only through these checks, so the offset and the range flag
 * must stay consistent.
 */
using UnityEngine;

public class SegmentObjectScript : MonoBehaviour
{
    public Segment mSegment;

    public SegmentRendererLayerType layerType;

    public bool inUse;

    [HideInInspector]
    public Renderer meshRenderer;

    [HideInInspector]
    public MeshFilter meshFilter;

    [HideInInspector]
    public MeshCollider meshCollider;

    [HideInInspector]
    public int mnVerts;

    [HideInInspector]
    public int mnTris;

    public ContentType mType;

    public bool mbOutOfRenderRange;
    /// <summary>
    /// Rest position captured in Awake; every offset is applied relative to it, and it is restored
    /// when YMod reaches zero.
    /// </summary>
    private Vector3 mLocalPos;

    private int mnUpdates;

    /// <summary>
    /// Downward offset in world units: the mesh sits at mLocalPos minus YMod, so negative values
    /// place it above rest.
    /// </summary>
    private float YMod;

    /// <summary>
    /// Grows on each out-of-range frame so the segment sinks faster and faster, and is reset when
    /// the segment leaves range.
    /// </summary>
    private float mrFallRate;

    public bool mbInRange;

    private float mrDist;

    private float TimeUntilNextCheck;

    public bool DebugMe;

    public bool SegmentBeingRenderered;
    private bool mbWorldPrepared;
    public Light mLight = null;

    private bool mbOutOfRangeAndDisabled;

    private bool TectonicRiseWasActive;

    public float DotToPlayer;

    public enum ContentType
    {
        Terrain,
        Custom,
        Transparent
    }

    private void Awake()
    {
        meshRenderer = gameObject.AddComponent<MeshRenderer>();
        meshFilter = gameObject.AddComponent<MeshFilter>();
        inUse = false;
        mnUpdates = Random.Range(0, 999);

        mLocalPos = transform.position;
        mType = ContentType.Terrain;
        // Starts 256 below rest. With AutoBalanceFrameRate off it starts at 0.1 instead, which the
        // next in-range decay step snaps to zero (0.1 × 0.905 < 0.1).
        YMod = 256;
        meshRenderer.enabled = false;

        if (!PersistentSettings.AutoBalanceFrameRate)
        {
            YMod = 0.1f;
        }
    }
    private void Update()
    {

        if (PersistentSettings.mbHeadlessServer)
        {
            return;
        }

        // Out of range, the light dims by 1 per second and is disabled once it reaches zero.
        if (mbInRange == false)
        {
            if (mLight != null)
            {
                if (mLight.intensity > 0)
                {
                    mLight.intensity -= Time.deltaTime;
                    if (mLight.intensity <= 0f)
                    {
                        mLight.enabled = false;
                    }
                }
            }
        }
        else if (mbInRange == true)
        {
            if (mSegment != null)
            {
                // A new light starts at intensity 0 and gains 0.1 per second up to 1.5, so it
                // takes about 15 seconds to reach full brightness.
                if (mSegment.mnMagmaCount > 16)
                {
                    if (mLight == null)
                    {
                        GameObject lSGO = new GameObject("Child Magma Light");
                        lSGO.transform.parent = gameObject.transform;
                        lSGO.transform.localPosition = new Vector3(8.0f, 16f, 8.0f);
                        mLight = lSGO.gameObject.AddComponent<Light>();
                        mLight.range = 32;
                        mLight.intensity = 0.0f;
                        mLight.color = new Color(Random.Range(0.8f, 1.5f), Random.Range(0.5f, 1.0f), Random.Range(0.1f, 0.3f));

                    }
                    else
                    {
                        mLight.enabled = true;
                        if (mLight.intensity < 1.5f)
                        {
                            mLight.intensity += Time.deltaTime * 0.1f;
                        }
                    }
                }
                else
                {
                    if (mLight != null)
                    {
                        mLight.enabled = false;
                    }
                }
            }
        }


        // Restores the rest position only once after the rise effect is switched off.
        if (PersistentSettings.DisableTectonicRise)
        {
            YMod = 0;
            if (TectonicRiseWasActive)
            {
                transform.position = mLocalPos;
                TectonicRiseWasActive = false;
            }
        }
        else
        {
            TectonicRiseWasActive = true;
        }

        // Nothing below runs until the world and the local player exist, since the range check
        // reads the player's position.
        if (!mbWorldPrepared)
        {
            if (WorldScript.instance == null)
            {
                return;
            }
            if (WorldScript.instance.localPlayerInstance == null)
            {
                return;
            }
            mbWorldPrepared = true;
        }

        mnUpdates++;

        if (YMod != 0.0f)
        {
            if (meshRenderer.enabled)
            {
                transform.position = mLocalPos - new Vector3(0.0f, YMod, 0.0f);
            }
        }

        if (mbInRange)
        {

            if (YMod != 0.0f)
            {
                if (PersistentSettings.DisableTectonicRise)
                {
                    YMod = 0;
                    transform.position = mLocalPos;
                }
                else
                {
                    // Per-frame decay: starting from 256 at 0.905 alone, YMod falls under 0.1
                    // after about 79 frames and then snaps to rest. Close segments, screenshots
                    // and custom content shrink faster.
                    YMod *= 0.905f;
                    if (mrDist < 16)
                    {
                        YMod *= 0.5f;
                    }

                    if (CamDetail.mbPrepareForScreenshot)
                    {
                        YMod *= 0.125f;
                    }

                    if (mType == ContentType.Custom)
                    {
                        YMod *= 0.75f;
                    }

                    if (YMod < 0.1f && YMod > -0.1f && YMod != 0)
                    {
                        YMod = 0.0f;
                        transform.position = mLocalPos;
                    }
                }
            }
        }
        else
        {

            // With the rise effect off, the segment hides at once. Otherwise the fall rate
            // accumulates frame time, plus 0.1 per frame when the frame rate is low, or jumps to
            // 64 below 5 FPS. YMod therefore grows faster each frame until it reaches 64 and the
            // renderer is turned off.
            if (PersistentSettings.DisableTectonicRise)
            {
                YMod = 64;
            }
            else
            {
                if (CamDetail.FPS < 5)
                    mrFallRate = 64;
                if (CamDetail.mbFrameRateLow)
                    mrFallRate += 0.1f;

                mrFallRate += Time.deltaTime;

                YMod += mrFallRate;
            }

            if (YMod >= 64f)
            {
                meshRenderer.enabled = false;
                mbOutOfRangeAndDisabled = true;
            }
        }

        TimeUntilNextCheck -= Time.deltaTime;
        // Overwritten to -1 before the test, so the block below runs on every Update.
        TimeUntilNextCheck = -1.0f;
        if (TimeUntilNextCheck <= 0.0f || CamDetail.mbPrepareForScreenshot)
        {
            // Vector from the segment's centre, 8 units into each axis from mLocalPos, to the
            // player; its y is positive when the player is above.
            Vector3 pos = WorldScript.instance.localPlayerInstance.mPosition - (mLocalPos + new Vector3(8.0f, 8.0f, 8.0f));
            float lrYDiff = pos.y;

            float lrDist = pos.magnitude;

            float lrMin = 1.0f / 15.0f;
            // The interval is distance/320 seconds, quartered above 55 FPS and never under 1/15 s.
            // At 160 units that is 0.5 s, or 0.125 s at a high frame rate.
            TimeUntilNextCheck = lrDist / 16.0f / 20.0f;
            if (CamDetail.FPS > 55.0)
            {
                TimeUntilNextCheck /= 4.0f;
            }
            if (TimeUntilNextCheck < lrMin)
            {
                TimeUntilNextCheck = lrMin;
            }
            // Custom content beyond its limit gets distance 9999 so it counts as out of range. The
            // limit is 64 units or the draw distance if smaller, or exactly the draw distance when
            // auto-balance is off.
            if (mType == ContentType.Custom)
            {
                float lrMax = 64;
                if (!PersistentSettings.AutoBalanceFrameRate)
                {
                    lrMax = CamDetail.SegmentDrawDistance;
                }
                else if (CamDetail.SegmentDrawDistance < lrMax)
                {
                    lrMax = CamDetail.SegmentDrawDistance;
                }
                if (lrDist > lrMax)
                {
                    lrDist = 9999;
                }
            }

            if (lrDist < CamDetail.SegmentDrawDistance)
            {
                if (mbInRange == false)
                {
                    if (!PersistentSettings.DisableTectonicRise)
                    {
                        // On entering range, the mesh starts 256 units below rest when the player
                        // is above, or 256 above when the player is below. It always slides in
                        // from the side away from the player.
                        if (lrYDiff > 0)
                        {
                            YMod = 256;
                        }
                        else
                        {
                            YMod = -256;
                        }
                    }
                    else
                    {
                        YMod = 0;
                    }
                    transform.position = mLocalPos - new Vector3(0.0f, YMod, 0.0f);
                    meshRenderer.enabled = true;
                    mbOutOfRangeAndDisabled = false;

                }
                mbInRange = true;
                mrDist = lrDist;
            }
            else
            {
                // The fall rate resets only on the in-to-out transition, so each exit starts a
                // fresh slow sink.
                if (mbInRange == true)
                {
                    mrFallRate = 0.0f;
                }
                mbInRange = false;
            }
            if (mbInRange || SegmentBeingRenderered)
            {
                bool lbCull = false;
                pos.Normalize();
                // Negated because pos points from the segment to the player. The result is the
                // cosine between the player's facing and the direction to the segment, 1 when
                // looking straight at it.
                float lrDot = -Vector3.Dot(pos, WorldScript.instance.localPlayerInstance.mForwards);
                bool lbSBR = true;
                // Segments more than 32 units away and outside that facing cone are not drawn;
                // nearer ones are kept whatever the facing.
                if (lrDot < 0.2f && lrDist > 32f)
                {
                    lbCull = true;
                    lbSBR = false;
                }
                else
                {
                    lbCull = false;
                    if (!mbOutOfRangeAndDisabled)
                    {
                        lbSBR = true;
                    }
                }
                // A segment still offset by 64 or more is not drawn, which hides it at the start
                // of its rise and the end of its sink.
                if (YMod <= -64 || YMod >= 64)
                {
                    lbSBR = false;
                }

                if (mSegment != null)
                {
                    if (mSegment.mbVisibilityCulled)
                    {
                        lbSBR = false;
                    }
                }

                // The renderer is toggled only when the wanted state changes.
                if (lbSBR != SegmentBeingRenderered)
                {
                    SegmentBeingRenderered = lbSBR;
                    meshRenderer.enabled = lbSBR;
                }

                DotToPlayer = lrDot;
            }

            if (mSegment != null)
            {
                // mrDist is updated only while in range, so an out-of-range segment reports its
                // last in-range distance.
                mSegment.mrApproxDistanceToLocalPlayer = mrDist;

                if (mSegment.mbVisibilityCulled)
                    SegmentBeingRenderered = false;

                mSegment.mbOutOfView = !SegmentBeingRenderered;
            }
        }
    }
}
