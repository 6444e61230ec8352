/*
 * Once the game has started, the first Update sends the UI camera's output into a 1280x800 render
 * texture shown on the quad named NGUI_MainQuad, and sets a 60 fps target with vsync off. From
 * then on, every 15th frame writes a readout of FPS, shadow distance, LOD bias, draw distance and
 * vsync count into a label. mnUpdates both gates that one-time setup and paces the readout.
 */
using UnityEngine;
using System.IO;

public class OVRPlayerScript : MonoBehaviour
{

    /// <summary>
    /// Static, so other code can read it without a reference; Start sets it true and nothing in
    /// this class clears it.
    /// </summary>
    public static bool OVRActive = false;


    Camera mNGUICam;
    public RenderTexture mRenderTexture;
    public GameObject NGUI_MainQuad;

    public UILabel Oculus_Readout;

    int mnUpdates;

    public float mrHeight = 1.5f;

    public float mrDistance = 2f;

    void Start()
    {
        OVRActive = true;
        Oculus_Readout.gameObject.SetActive(true);
    }

    void Update()
    {

        if (!GameState.GameStarted)
            return;

        // mnUpdates is zero only on the first frame after GameStarted, because the early return
        // above comes before the increment, so this setup runs once.
        if (mnUpdates == 0)
        {
            mNGUICam = GameObject.FindGameObjectWithTag("NGUI_Cam").GetComponent<Camera>();

            // The 16 is the depth buffer bit count; if Create fails, the error is only logged and
            // setup carries on.
            mRenderTexture = new RenderTexture(1280, 800, 16, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
            if (!mRenderTexture.Create())
                Debug.LogError("Error, failed to create render texture?");

            mNGUICam.clearFlags = CameraClearFlags.SolidColor;
            // Clearing to a colour with zero alpha means the texture holds only what the UI camera
            // draws each frame.
            mNGUICam.backgroundColor = new Color(0, 0, 0, 0);
            mNGUICam.targetTexture = mRenderTexture;

            NGUI_MainQuad = GameObject.Find("NGUI_MainQuad");
            if (NGUI_MainQuad != null)
            {
                NGUI_MainQuad.GetComponent<Renderer>().material.mainTexture = mRenderTexture;
            }

            PersistentSettings.AutoBalanceFrameRate = true;
            PersistentSettings.TargetFrameRate = 60;

            QualitySettings.vSyncCount = 0;
        }

        mnUpdates++;

        // Refreshes the label on counted frames 15, 30, 45 and so on.
        if (mnUpdates % 15 == 0)
        {
            string lReadout = "FPS:"+BalanceShadowForFPS.FPS.ToString("F2");
            lReadout += "\nShadow:"+QualitySettings.shadowDistance.ToString("F2");
            lReadout += "\nLOD:"+QualitySettings.lodBias.ToString("F2");
            lReadout += "\nDD:"+CamDetail.SegmentDrawDistance.ToString("F0");
            lReadout += "\nVSync:"+QualitySettings.vSyncCount.ToString();

            Oculus_Readout.text = lReadout;
        }


    }

    private void LateUpdate()
    {

        if (!GameState.GameStarted)
            return;

        if (mnUpdates == 0)
            return;

        if (NGUI_MainQuad == null)
            return;
    }

}
