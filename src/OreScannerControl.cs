/*
 * Animates and drives a handheld ore scanner every frame. It shows a decaying glow pulse, a
 * crystal glow that fades as CrystalDistance counts up to 128, a battery bar scaled to suit power,
 * and a text readout of the ping modes. Fire1 pings once per hold with the chosen mode, Fire2 sets
 * the static mbVeinScanning flag and slides the scanner out, and the wheel or hotbar buttons cycle
 * the mode. Other code signals it through static flags, which Update acts on and then clears.
 */
using System.Xml.Serialization;
using System;
using Ionic.Zip;
using UnityEngine;

public class OreScannerControl : MonoBehaviour
{
    /// <summary>
    /// Colours are RGBA hex strings for the rich-text color tags in ScannerText.
    /// </summary>
    public const string TitleColor = "#00ff00ff";
    public const string InfoColor = "#4499ffff";
    public const string OptionColor = "#aaaaaaff";
    public const string SelectedOptionColor = "#ffff00ff";
    public const string PowerOkColor = "#22bb22ff";
    public const string PowerFailColor = "#bb2222ff";

    /// <summary>
    /// Rewritten on each update that passes the early checks: true while Fire2 is held.
    /// </summary>
    public static bool mbVeinScanning = false;

    SurvivalPlayerScript.ePingMode meScanType = SurvivalPlayerScript.ePingMode.UnknownMaterial;

    public GameObject ScannerObject;
    public TextMesh ScannerText;

    public Vector3 mOffset;

    public AudioSource mAudioSource;

    MaterialPropertyBlock mMPB;
    float mrGlow;
    Renderer mRenderer;
    float mrCrystalGlow;
    Renderer mGlowRender;
    int mnUpdates;

    public bool mbScanning = false;
    /// <summary>
    /// Extension of the scanner object, from 0 retracted to about 1 out, scaling a slide of up to
    /// 0.25 units along local -X.
    /// </summary>
    float mrExtendTimer = 0f;
    Vector3 mDefaultExtrusionPos;

    public static bool mbStartScanSound = false;
    public static bool mbStopScanSound = false;
    public static bool mbScanComplete = false;
    /// <summary>
    /// Any value at or below 128, including the default 0, starts the crystal glow; Update then
    /// adds 1 per frame until it passes 128.
    /// </summary>
    public static float CrystalDistance;

    GameObject mBatteryFill;

    private Color CrystalGlowColour;
    public static Color TargetCrystalGlowColour;

    bool mbTextDirty = false;

   
    void Start()
    {
        mDefaultExtrusionPos = ScannerObject.transform.localPosition;
        mBatteryFill = base.transform.Search("Battery Charge").gameObject;
        mMPB = new MaterialPropertyBlock();
        mRenderer = GetComponent<Renderer>();
        mGlowRender = base.transform.Search("CrystalGlow").GetComponent<Renderer>();
    }

    void Update()
    {
        // While building is disallowed or its timer is running, the whole update is skipped,
        // including positioning and text.
        if (!UIManager.AllowBuilding)
            return;

        if (UIManager.DisallowBuildingTimer > 0f)
            return;

        mMPB.SetFloat("_GlowMult", mrGlow);
        mRenderer.SetPropertyBlock(mMPB);
        // The glow decays by 10% per frame, e.g. 8, 7.2, 6.48, so how fast it fades depends on
        // frame rate.
        mrGlow *= 0.9f;

        if (CrystalDistance <= 128f)
        {
            CrystalGlowColour = Color.Lerp(CrystalGlowColour, TargetCrystalGlowColour, Time.deltaTime);

            //Step forward a bit
            CrystalDistance++;
            // Traced: a distance of 48 steps to 49, giving an ideal glow of (128 - 49) / 4 =
            // 19.75; past 128 the ideal is clamped to 0.
            float lrIdealGlowMult = (128f - CrystalDistance) / 4f;
            if (lrIdealGlowMult < 0f)
                lrIdealGlowMult = 0f;
            
            float lrDiff = (lrIdealGlowMult - mrCrystalGlow) * Time.deltaTime;
            float lrPop = 0f;

            // lrPop works out to ten times the gap between ideal and current glow, whatever the
            // frame time. A jump from 0 towards 19.75 briefly shows 197.5, while mrCrystalGlow
            // moves up by the frame-time fraction of the gap.
            lrPop = lrDiff * (10f / Time.deltaTime);
            mrCrystalGlow += lrDiff;
            if (mrCrystalGlow < 0f)
                mrCrystalGlow = 0f;
            mMPB.SetFloat("_GlowMult", mrCrystalGlow + lrPop);
            mMPB.SetColor("_Colour", CrystalGlowColour);
            mGlowRender.SetPropertyBlock(mMPB);

            if (CrystalDistance >= 128f)
                CrystalGlowColour = Color.black;
        }

        mnUpdates++;
        // The battery bar updates every second frame; e.g. 300 of 400 power scales it to 0.75 on
        // X, clamped to 0..1.
        if (mnUpdates % 2 == 0)
        {
            float lrBatteryPercentage = SurvivalPowerPanel.mrSuitPower / SurvivalPowerPanel.mrMaxSuitPower;
            if (lrBatteryPercentage < 0f) lrBatteryPercentage = 0f;
            if (lrBatteryPercentage > 1f) lrBatteryPercentage = 1f;
            mBatteryFill.transform.localScale = new Vector3(lrBatteryPercentage, 1f, 1f);
        }

        // Every 120 frames the text is marked dirty so the power readout refreshes.
        if (mnUpdates % 120 == 0)
            mbTextDirty = true;

        if (Input.GetButton("Fire1"))
        {
            //LMB, Ping
            if (!mbScanning)
            {
                SurvivalPlayerScript.instance.DoPing(meScanType, 0, true);
                mbTextDirty = true;
                if (mrGlow < 8f)
                    mrGlow = 8f;
            }
            mbScanning = true;
            mrExtendTimer = 1f;
        }
        else
        {
            mbScanning = false;
        }

        if (Input.GetButton("Fire2"))
        {
            //RMB, Scan
            mbVeinScanning = true;
            // Each held frame adds 0.25 to 0.75 to the glow, on top of the 10% decay.
            mrGlow += UnityEngine.Random.Range(0.25f, 0.75f);
        }
        else
        {
            mbVeinScanning = false;
        }


        if (mbVeinScanning)
        {
            // Extending runs at 4 per second until it reaches at least 1; retracting runs at 0.5
            // per second, so a full retract takes 2 seconds.
            if (mrExtendTimer < 1f)
                mrExtendTimer += Time.deltaTime * 4f;
        }
        else if (mrExtendTimer > 0f)
        {
            mrExtendTimer -= Time.deltaTime * 0.5f;
        }

        if (mbScanComplete)
        {
            mrGlow += 16f;
            mbScanComplete = false;
        }
        // Stop is handled before Start, so if both flags arrive in one frame the sound ends up
        // playing.
        if (mbStopScanSound)
        {
            mAudioSource.Stop();
            mbStopScanSound = false;
        }
        if (mbStartScanSound)
        {
            mAudioSource.Play();
            mbStartScanSound = false;
        }

        ScannerObject.transform.localPosition = mDefaultExtrusionPos + new Vector3(-(mrExtendTimer * 0.25f), 0f, 0f);

        // lrPowerAvailable holds what GetRequiredPower reports for ColoredOre; a max suit power
        // below it takes that mode out of the cycle.
        float lrPowerAvailable = SurvivalPlayerScript.GetRequiredPower(SurvivalPlayerScript.ePingMode.ColoredOre);

        //Wheel to change scan mode
        if (Input.GetAxis("Mouse ScrollWheel") < 0f || Input.GetButtonDown("Next Hotbar Item"))
        {
            if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.LeftControl))
            {
                meScanType++;
                mbTextDirty = true;
                if (SurvivalPowerPanel.mrMaxSuitPower >= lrPowerAvailable)
                {
                    // The wraps treat UnknownMaterial as the first mode and ColoredOre, or Air
                    // when ColoredOre is excluded, as the last; e.g. stepping past Air with too
                    // little max power returns to UnknownMaterial.
                    if (meScanType > SurvivalPlayerScript.ePingMode.ColoredOre)
                        meScanType = SurvivalPlayerScript.ePingMode.UnknownMaterial;
                }
                else
                {
                    if (meScanType > SurvivalPlayerScript.ePingMode.Air)
                        meScanType = SurvivalPlayerScript.ePingMode.UnknownMaterial;
                }
            }
        }
        if (Input.GetAxis("Mouse ScrollWheel") > 0f || Input.GetButtonDown("Previous Hotbar Item"))
        {
            if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.LeftControl))
            {
                meScanType--;
                mbTextDirty = true;
                if (meScanType < SurvivalPlayerScript.ePingMode.UnknownMaterial)
                {
                    meScanType = SurvivalPlayerScript.ePingMode.ColoredOre;
                    if(SurvivalPowerPanel.mrMaxSuitPower < lrPowerAvailable)
                        meScanType = SurvivalPlayerScript.ePingMode.Air;
                }
            }
        }

        // The offset runs along this transform's own axes from the parent's position and is
        // applied every frame, so the scanner follows the parent.
        Vector3 lvPos = transform.parent.position;
        lvPos += transform.forward * mOffset.z;
        lvPos += transform.right * mOffset.x;
        lvPos += transform.up * mOffset.y;

        transform.position = lvPos;

        if (mbTextDirty)
        {
            string lsText = string.Format("            <color={0}>Ore Scanner</color>\n", TitleColor);
            lsText += string.Format("<color={0}>LMB to Ping\nRMB to Scan\nWheelmouse to Select</color>", InfoColor);

            if (meScanType == SurvivalPlayerScript.ePingMode.UnknownMaterial)
                lsText += string.Format("\n-<color={0}>Ping Unknown</color>-", SelectedOptionColor);
            else
                lsText += string.Format("\n  <color={0}>Ping Unknown</color>", OptionColor);

            if (meScanType == SurvivalPlayerScript.ePingMode.Ore)
                lsText += string.Format("\n-<color={0}>Ping Known Ore</color>-", SelectedOptionColor);
            else
                lsText += string.Format("\n  <color={0}>Ping Known Ore</color>", OptionColor);

            if (meScanType == SurvivalPlayerScript.ePingMode.Air)
                lsText += string.Format("\n-<color={0}>Ping Air</color>-", SelectedOptionColor);
            else
                lsText += string.Format("\n  <color={0}>Ping Air</color>", OptionColor);

            // The Coloured Ore option is only listed when max suit power exceeds its requirement;
            // otherwise a blank line keeps the line count.
            if (SurvivalPowerPanel.mrMaxSuitPower > lrPowerAvailable)
            {
                if (meScanType == SurvivalPlayerScript.ePingMode.ColoredOre)
                    lsText += string.Format("\n-<color={0}>Ping Coloured Ore</color>-", SelectedOptionColor);
                else
                    lsText += string.Format("\n  <color={0}>Ping Coloured Ore</color>", OptionColor);
            }
            else
                lsText += string.Format("\n  ", OptionColor);

            float lrRequiredPower = SurvivalPlayerScript.GetRequiredPower(meScanType);
            string lsPowerColor = PowerOkColor;
            // If the chosen mode needs more than the current suit power, the readout blinks red
            // for 15 of every 30 update counts, as caught at each rebuild.
            if (lrRequiredPower > SurvivalPowerPanel.mrSuitPower)
            {
                if(mnUpdates % 30 < 15)
                    lsPowerColor = PowerFailColor;
            }

            // Below 1 power it shows NO POWER; otherwise N0 prints current and max rounded to
            // whole numbers with group separators.
            if (SurvivalPowerPanel.mrSuitPower < 1f)
            {
                lsText += string.Format("\n<color={0}>NO POWER</color>", lsPowerColor);
            }
            else
            {
                lsText += string.Format("\n<color={0}>Power: {1:N0} / {2:N0}</color>", lsPowerColor, SurvivalPowerPanel.mrSuitPower, SurvivalPowerPanel.mrMaxSuitPower);
            }
            
            ScannerText.text = lsText;
        }
    }
}
