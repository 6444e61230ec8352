using UnityEngine;

// Note that for properly rendering you'll need to disable MSAA in TestFramework -> Graphics -> QualitySettings -> AnitAliasing (MSAA) and set it to Off 

public class OculusIntegration : MonoBehaviour
{
    // To toggle the HUD press left CTRL
    public Camera UICamera;                 // Our mainmenu UI camera that we want to render into a rendertexture and then to the OVR wrapper
    public RenderTexture VRRenderTexture;   // Renderttexture that gets created at scene start to render our UI camera into 
    public static OculusIntegration instance = null;
    public GameObject VirtualMouseCursor;
    public static bool mbLockedHUD = true;
    public static bool IntegrationActive = false;

    void Awake()
    {
        instance = this;
        VirtualMouseCursor.SetActive(false);
    }

    void Update()
    {
        if (WorldScript.mbHasPlayer == false)
            return;

        // Poll loaded device -> Enable OculusWrapper script if Oculus device is loaded
        if (IntegrationActive == false)
        {
            // Polled every frame until an Oculus device is loaded; after that the else branch runs
            // each frame instead.
            if (UnityEngine.VR.VRSettings.loadedDevice == UnityEngine.VR.VRDeviceType.Oculus)
            {
                EnableOculus();
            }
        }
        // Oculus VR enabled
        else
        {
            // Disable max fps & denoting that the toggle state is active
            CamDetail.MaxFPS = 75;
            // These settings are written again every frame while active, so any other code
            // changing them is overridden on the next frame.
            CamDetail.mbDisableSunAndShafts = true;
            PersistentSettings.TargetFrameRate = 75;
            PersistentSettings.AutoBalanceFrameRate = true;

            // Toggling between 2D rendering on a static plane and 
            if (UnityEngine.Input.GetKeyDown(KeyCode.LeftControl))
            {
                // Only one screen is active at a time: Screen 1 when the HUD is locked, Screen 2
                // when it is not.
                mbLockedHUD = !mbLockedHUD;
                transform.Search("OVR Screen 1").gameObject.SetActive(mbLockedHUD);
                transform.Search("OVR Screen 2").gameObject.SetActive(!mbLockedHUD);
            }

            // Fix up the virtual mouse cursor so we can interact with UI buttons
            Vector2 VirtualMousePos = new Vector2(UnityEngine.Input.mousePosition.x, UnityEngine.Input.mousePosition.y);
            // Converts pixel coordinates to 0..1 viewport space, e.g. x 960 on a 1920 wide screen
            // gives 0.5.
            VirtualMousePos.x = VirtualMousePos.x / UnityEngine.Screen.width;
            VirtualMousePos.y = VirtualMousePos.y / UnityEngine.Screen.height;

            // ViewportToWorldPoint takes a Vector3; the z of 0 from the Vector2 puts the point at
            // the camera's own depth.
            VirtualMouseCursor.transform.position = UICamera.ViewportToWorldPoint(VirtualMousePos);
            VirtualMousePos = VirtualMouseCursor.transform.localPosition;
            // Snapping the local position to whole units keeps the cursor on exact positions; z is
            // forced to 0 so it stays on the UI plane.
            VirtualMousePos.x = Mathf.Round(VirtualMousePos.x);
            VirtualMousePos.y = Mathf.Round(VirtualMousePos.y);
            VirtualMouseCursor.transform.localPosition = new Vector3(VirtualMousePos.x, VirtualMousePos.y, 0);

            // Recenter camera
            if (UnityEngine.Input.GetKeyDown(KeyCode.F2))
            {
                Debug.LogWarning("recentering!");
            }

            // Show device view - working on enabling/disabling 
            if (UnityEngine.Input.GetKeyDown(KeyCode.F1))
            {
                UnityEngine.VR.VRSettings.showDeviceView = !UnityEngine.VR.VRSettings.showDeviceView;
            }
            // Render scale control 
            if (UnityEngine.Input.GetKeyDown(KeyCode.Insert))
            {
                // Insert is read with GetKeyDown, but Home and PageUp with GetKey, so those two
                // are set on every frame they are held.
                UnityEngine.VR.VRSettings.renderScale = 0.5f;
            }
            if (UnityEngine.Input.GetKey(KeyCode.Home))
            {
                UnityEngine.VR.VRSettings.renderScale = 1.0f;
            }
            if (UnityEngine.Input.GetKey(KeyCode.PageUp))
            {
                UnityEngine.VR.VRSettings.renderScale = 2.0f;
            }
        }
    }

    /// <summary>
    /// Called once, from Update, when an Oculus device is first seen; it sets IntegrationActive
    /// last so it does not run again.
    /// </summary>
    void EnableOculus()
    {
        // Decrease render resolution and upscale to ensure a well performing game 
        UnityEngine.VR.VRSettings.renderScale = 0.25f;

        // Enable static mesh and disable dynamically changing mesh to render our 2d UI
        transform.Search("OVR Screen 1").gameObject.SetActive(true);
        transform.Search("OVR Screen 2").gameObject.SetActive(false);

        // Make sure we start with a locked HUD 
        mbLockedHUD = true;

        // Update the rendertexture with our substain's windows resolution
        VRRenderTexture.width = UnityEngine.Screen.width;
        // The texture takes the current window size, so the UI is rendered at the same resolution
        // as on a flat screen.
        VRRenderTexture.height = UnityEngine.Screen.height;
        UICamera.targetTexture = VRRenderTexture;
        UICamera.clearFlags = CameraClearFlags.SolidColor;
        // A fully transparent clear colour, so only the UI itself shows over the scene behind it.
        UICamera.backgroundColor = new Color(1, 1, 1, 0);

        VirtualMouseCursor.SetActive(true);

        IntegrationActive = true;
    }
}
