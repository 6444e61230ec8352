/*
 * Drives the non-survival HUD power panel. A static suit power pool, capped at 2560, drains
 * through UseFuel while the jetpack burns and refills each frame in Update. Update also fills the
 * second battery with the share of ready world segments and animates the power-in and power-out
 * highlights. It fades the panel while a workshop is open or the crosshair is hidden, and picks
 * the Battery2_Label text from the shift keys and the HUDManager counters. In survival mode, Start
 * adds SurvivalPowerPanel and removes this component before any scene lookups run.
 */
using UnityEngine;

public class PowerPanelScript: MonoBehaviour
{

    /// <summary>
    /// Static pool shared by every instance; UseFuel only subtracts when enough remains, and Update
    /// clamps it to mrMaxSuitPower.
    /// </summary>
    public static float mrSuitPower;
    public static PowerPanelScript instance = null;

    public UISprite Battery_1;
    public UISprite Battery_2;
    private float mrPowerInBrightness;
    private float mrPowerUsageBrightness;
    private float mrMaxSuitPower = 2560f;
    /// <summary>
    /// At 16 per second, a full 2560 lasts 160 seconds of continuous jetpack use, not counting
    /// regeneration.
    /// </summary>
    private float mrJetPackBurnRate = 16;

    public UISprite Power_Out_Highlight;
    public UISprite Power_In_Highlight;
    public UILabel Battery2_Label;

    public UISprite Jetpack;

    /// <summary>
    /// Frame counter that sets the 30-frame blink cycle of the power-out highlight.
    /// </summary>
    int mnUpdates;

    /// <summary>
    /// Seconds since the last successful UseFuel, which resets it to 0.
    /// </summary>
    float TimeSinceFuelUse = 0;
    /// <summary>
    /// Latch so that the achievement check runs at most once for each component.
    /// </summary>
    bool mbFullyBaked = false;

    void Awake()
    {
        instance = this;

    }

    // Use this for initialization
    void Start()
    {
        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            gameObject.AddComponent<SurvivalPowerPanel>();
            // Disabling this component right after adding the replacement keeps the two panels from
            // updating together; Destroy only takes effect at the end of the frame.
            enabled = false;
            Destroy(this);
            return;
        }
        // The serialized references are replaced by lookups by object name; if any name is
        // missing, Find returns null and the GetComponent call throws.
        Battery_1 = GameObject.Find("Fill_Level_1_Overlay").GetComponent<UISprite>();
        Battery_2 = GameObject.Find("Fill_Level_2_Overlay").GetComponent<UISprite>();
        Jetpack = GameObject.Find("Power_Jetpack_On").GetComponent<UISprite>();

        Battery_1.fillAmount = 0;
        Battery_2.fillAmount = 0;

        Power_In_Highlight = GameObject.Find("Power_In_Highlight").GetComponent<UISprite>();
        Power_Out_Highlight = GameObject.Find("Power_Out_Highlight").GetComponent<UISprite>();
        Battery2_Label = GameObject.Find("Battery2_Label").GetComponent<UILabel>();
    }

    /// <summary>
    /// Charges 16 per second times this frame's delta, which is about 0.267 per call at 60 fps. If
    /// the pool cannot cover the whole charge, it returns false and leaves power untouched. On
    /// success it brightens the usage glow by the frame time, up to 1, and resets TimeSinceFuelUse.
    /// </summary>
    public bool UseFuel()
    {
        float lrUsed = (float)(mrJetPackBurnRate * Time.deltaTime);
        if (mrSuitPower <= lrUsed)
        {
            return false;
        }
        mrSuitPower -= lrUsed;
        mrPowerUsageBrightness+=Time.deltaTime;

        if (mrPowerUsageBrightness > 1f ){
            mrPowerUsageBrightness= 1f;
        }
        TimeSinceFuelUse = 0;
        return true;
    }

    // Update is called once per frame
    void Update()
    {
        if ((WorldScript.instance != null) && (WorldScript.mLocalPlayer != null))
        {
            if ((WorldScript.mLocalPlayer.mWorkshop != null) || (UIManager.CrossHairShown == false))
            {
                // Fades by a fixed 0.05 per frame, not per second, and is floored at 0; nothing in
                // this class raises the alpha again.
                this.gameObject.GetComponent<UIPanel>().alpha -= 0.05f;
                if (this.gameObject.GetComponent<UIPanel>().alpha < 0.0f)
                {
                    this.gameObject.GetComponent<UIPanel>().alpha = 0.0f;
                }
            }
        }

        mnUpdates++;
        TimeSinceFuelUse += Time.deltaTime;
        // Below the cap, power regenerates at 1 per second and the power-in highlight brightens
        // toward 1.
        if (mrSuitPower < mrMaxSuitPower)
        {
            mrPowerInBrightness += Time.deltaTime;
            if (mrPowerInBrightness >1f) {
                mrPowerInBrightness = 1f;
             }
            mrSuitPower += Time.deltaTime;

        }
        if ((WorldScript.instance != null) && (WorldScript.instance.localPlayerInstance != null))
        {
            if (WorldScript.instance.localPlayerInstance.mbGrounded)
            {
                // Being on the ground adds another 1 per second even at the cap; the clamp further
                // down brings the value back.
                mrSuitPower += (float)Time.deltaTime;
            }
            if (WorldScript.instance.localPlayerInstance.mbJetPack)
            {
                Jetpack.alpha = 1.0f;
            }
            else
            {
                
                // While the jetpack is off, the usage glow and the jetpack icon decay by 10% per
                // frame.
                mrPowerUsageBrightness*=0.9f;
                Jetpack.alpha*=0.9f;
            }
            
            Battery_1.fillAmount = mrSuitPower / mrMaxSuitPower;
        }

        // Baking progress is ready segments over total segments; anything above 0.975 is shown as
        // full.
        float lrProgress = (float)HUDManager.mnReadySegments / (float)HUDManager.mnTotalSegments;
        if (lrProgress > (0.95f + 0.05f / 2f))
        {
            lrProgress = 1f;
        }
        Battery_2.fillAmount = lrProgress;

        // Above 75% baked, power gains a further 15 per second.
        if (lrProgress > 0.75f){
            mrSuitPower+=Time.deltaTime*15.0f;
        }

        // Once progress reaches 0.99, the latch is set; the achievement unlocks only on 64-bit at
        // quality level 5 or higher.
        if (!mbFullyBaked && (lrProgress >= (1f - 0.01f )))
        {
            mbFullyBaked = true;
            if (WorldScript.Is64Bit && QualitySettings.GetQualityLevel() >= 5)
            {
                Achievements.instance.UnlockAchievement(Achievements.eAchievements.eDeepBlue, false);
            }
        }

        // Runs after every addition this frame, so any overshoot is clamped to the cap and dims
        // the power-in highlight by 5%.
        if (mrSuitPower > mrMaxSuitPower)
        {
            mrPowerInBrightness*=0.95f;
            mrSuitPower = mrMaxSuitPower;
        }
        // For 0.1 s after fuel use, the power-out highlight blinks: 15 frames decaying, then 15
        // frames at the usage brightness. Otherwise it follows the decaying usage glow.
        if (TimeSinceFuelUse < 0.1f)
        {
            if ((mnUpdates % 30) < 15){
                Power_Out_Highlight.alpha *=0.9f;
            }
            else
            {
                Power_Out_Highlight.alpha = mrPowerUsageBrightness;
            }
        }
        else
        {
            mrPowerUsageBrightness*=0.9f;
            Power_Out_Highlight.alpha = mrPowerUsageBrightness;
        }
        Power_In_Highlight.alpha = mrPowerInBrightness;

        // Left Shift shows FPS and segment draw distance, Right Shift shows the baked percentage,
        // and otherwise the label shows save status.
        if (Input.GetKey(KeyCode.LeftShift))
        {
            Battery2_Label.text = "F:" + BalanceShadowForFPS.FPS.ToString("F1") + ".DD:" + CamDetail.SegmentDrawDistance.ToString("F0") ;
        }
        else
        {
            if (Input.GetKey(KeyCode.RightShift))
            {
                float lrPercentage = lrProgress;
                lrPercentage *= 100f;
                if (lrPercentage > 99.95)
                {
                    lrPercentage = 100f;
                }
                Battery2_Label.text = lrPercentage.ToString("F2") + " baked";
            }
            else
            {
                // The exit message appears only when no nodes are queued for save and no archives
                // remain to compress.
                if (HUDManager.mnNodesQueuedForSave == 0)
                {
                    if (HUDManager.mnCompressWorkRemaining > 0)
                    {
                        Battery2_Label.text = HUDManager.mnCompressWorkRemaining + " archives to compress!";
                    }
                    else
                    {
                        Battery2_Label.text = "Safe to exit";
                    }
                }
                else
                {
                    Battery2_Label.text = "Save Queue : " + HUDManager.mnNodesQueuedForSave;
                }
            }
        }
        
    }

    /// <summary>
    /// Maps lrInput/lrMax onto a colour running from green at 0 to red at lrMax, with blue fixed at
    /// 0.2; for example, a half ratio gives (0.5, 0.5, 0.2).
    /// </summary>
    Color GetColorFromInput(float lrInput, float lrMax){
        float lrR = lrInput/lrMax;
        Color lColr = new Color(lrR,1f-lrR,0.2f,1);
        return lColr;
    }
}
