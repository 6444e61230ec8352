using UnityEngine;

// Note that for properly rendering you'll need to disable MSAA in TestFramework -> Graphics -> QualitySettings -> AnitAliasing (MSAA) and set it to Off 

public class OculusMainMenu : MonoBehaviour
{
    // To toggle the HUD press left CTRL
    public Camera uiCamera;                 // Our mainmenu UI camera that we want to render into a rendertexture and then to the OVR wrapper
    public RenderTexture VRRenderTexture;   // Renderttexture that gets created at scene start to render our UI camera into 
    public static OculusMainMenu instance = null;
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
            PersistentSettings.TargetFrameRate = 75;
            PersistentSettings.AutoBalanceFrameRate = true;

            // Written every frame while active, so shadows stay off even if quality settings are
            // changed elsewhere.
            QualitySettings.shadowDistance = 0;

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
            // Converts pixel coordinates to 0..1 viewport space, e.g. y 540 on a 1080 high screen
            // gives 0.5.
            VirtualMousePos.x = VirtualMousePos.x / UnityEngine.Screen.width;
            VirtualMousePos.y = VirtualMousePos.y / UnityEngine.Screen.height;

            VirtualMouseCursor.transform.position = uiCamera.ViewportToWorldPoint(VirtualMousePos);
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
                UnityEngine.VR.VRSettings.renderScale = 0.5f;
            }
            // Insert is read with GetKeyDown, but Home and PageUp with GetKey, so those two are
            // set on every frame they are held.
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

    void EnableOculus()
    {
        // Enable static mesh and disable dynamically changing mesh to render our 2d UI
        transform.Search("OVR Screen 1").gameObject.SetActive(true);
        transform.Search("OVR Screen 2").gameObject.SetActive(false);

        // Make sure we start with a locked HUD 
        mbLockedHUD = true;

        // Update the UICamera to render into our RenderTexture and set the background 
        uiCamera.targetTexture = VRRenderTexture;
        uiCamera.clearFlags = CameraClearFlags.SolidColor;
        // Unlike the in-game HUD, the menu is cleared to opaque black, so it fully covers what
        // lies behind it.
        uiCamera.backgroundColor = new Color(0, 0, 0, 1);

        // Update the rendertexture with our substain's windows resolution
        VRRenderTexture.width = UnityEngine.Screen.width;
        VRRenderTexture.height = UnityEngine.Screen.height;

        VirtualMouseCursor.SetActive(true);
        // Puts the cursor on the Foreground sorting layer so it draws over the menu rather than
        // behind it.
        VirtualMouseCursor.GetComponent<Renderer>().sortingLayerName = "Foreground"; 
 
        IntegrationActive = true;
    }
}
