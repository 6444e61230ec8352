using UnityEngine;

/// <summary>
/// Allows a specified framerate to be achieved by varying the shadow draw distance.
/// Used by CamDetail, which sets options for the quality level.
/// </summary>
public class BalanceShadowForFPS : MonoBehaviour {
    private float mnStartDistance;
    private int mnUpdates = 0;
	public static int MinShadowDistance = 5;			 // minimum detail
	public static int MaxShadowDistance = 150;	// maximum detail
	/// <summary>
	/// Don't use WorldScript instance, is null at start!
	/// </summary>
	void Start(){
		mnStartDistance = QualitySettings.shadowDistance;

		// Set maximum shadow distance based on quality setting, with fallback
		// Don't use WorldScript instance, is null at start!
		MaxShadowDistance = 150;
		if(QualitySettings.GetQualityLevel () == 2) {
			MaxShadowDistance = 20;
		}
		if(QualitySettings.GetQualityLevel () == 3) {
			MaxShadowDistance = 60;
		}
		if(QualitySettings.GetQualityLevel () == 4) {
			MaxShadowDistance = 120;
		}
		if(QualitySettings.GetQualityLevel () == 5) {
			MaxShadowDistance = 180;
		}

        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            // Survival quarters the cap, e.g. level 4 gives 120 / 4 = 30. Levels other than 2 to 5
            // quarter the default of 150.
            MaxShadowDistance /= 4;
        }
	}
	void FixedUpdate() {
        mnUpdates++;
        if (GameManager.instance == null || ((GameManager.instance.mIntroManager != null && (IntroManager.IntroState)GameManager.instance.mIntroManager.mState < IntroManager.IntroState.WaitForExplosion)))
        {
            // During the intro, the distance ramps down from 250 by 1 every 5 fixed steps. It
            // reaches the floor of 5 after 1225 steps.
            int nIntroLimiter = 250;
            nIntroLimiter -= (mnUpdates / 5);
            if (nIntroLimiter < 5)
                nIntroLimiter = 5;

            QualitySettings.shadowDistance = nIntroLimiter;
            return;
        }

		if(PersistentSettings.AutoBalanceFrameRate == false){
			QualitySettings.shadowDistance = MaxShadowDistance;
			return;
		}
		
		if(CamDetail.mbDisableShadows == true){
			QualitySettings.shadowDistance = 0;
			return;
		}
		
		TargetFPS = PersistentSettings.TargetFrameRate;
		
		if(QualitySettings.shadowDistance < MinShadowDistance){
			QualitySettings.shadowDistance = MinShadowDistance;
		}
		if(QualitySettings.shadowDistance > MaxShadowDistance){
			// Over the cap, the distance steps down by 1 per fixed step instead of snapping, so a
			// lowered cap eases in.
			QualitySettings.shadowDistance -= 1;
		}
		if(FPS >= TargetFPS
			 && QualitySettings.shadowDistance < MaxShadowDistance) {
				QualitySettings.shadowDistance += Time.deltaTime;
		}
		// Nothing changes between TargetFPS - 5 and TargetFPS, which keeps the distance from
		// oscillating. FPS stays 0 until the first average is taken, and that case is skipped.
		if(FPS <= TargetFPS - 5 && FPS > 0
			&& QualitySettings.shadowDistance > MinShadowDistance) {
			QualitySettings.shadowDistance -= Time.deltaTime;
		}

        //Quick hack. this fixes colinear issue by taking into account the segment draw distance.
        if (QualitySettings.shadowDistance > CamDetail.SegmentDrawDistance)
        {
            // This clamp runs last, so it wins over the adjustments above.
            QualitySettings.shadowDistance = CamDetail.SegmentDrawDistance;
        }
	}
    public static float FPS;
    public float CurrentFPS;
    public int TargetFPS = 30;
    private float UpdateInterval = 3;
    private float TimeLeft;
    private float Accum;
    private int Frames;

    void Update()
    {
        UpdateFPS();
    }

    private void UpdateFPS()
    {
        TimeLeft -= Time.deltaTime;
        // FPS is the mean of per-frame rates over about 3 s, e.g. frames of 0.02 s at timeScale 1
        // give 50. With timeScale 0 it reads 0.
        Accum += Time.timeScale / Time.deltaTime;
        ++Frames;
        if (TimeLeft <= 0.0)
        {
            FPS = Accum / Frames;
            TimeLeft += UpdateInterval;
            Accum = 0;
            Frames = 0;
            CurrentFPS = FPS;
        }
    }
    void xOnGUI()
    {

        GUI.TextArea(new Rect(0, 0, 256, 24),
        "T:" + PersistentSettings.TargetFrameRate.ToString("F0")+".F:"+ FPS.ToString("F2") + ":" + QualitySettings.shadowDistance.ToString("F2"));

        GUI.TextArea(new Rect(0, 24, 256, 24),
            "Max:" + MaxShadowDistance +  "Min: " + MinShadowDistance +  QualitySettings.shadowProjection.ToString() + ":" + QualitySettings.shadowCascades.ToString());
    }
	
}
