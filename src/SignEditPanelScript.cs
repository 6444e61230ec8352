/*
 * Runs the sign text editing panel. OnEnable loads the selected sign's text into the input field
 * and remembers it. Update keeps text-field mode on, handles Escape and blinks the caret, and
 * AcceptEdit or CancelEdit close the panel. The static instance, set in Start, is how the accept
 * and cancel buttons reach the panel. On a client, AcceptEdit sets the text locally and also sends
 * it as an interface command, and HandleNetworkCommand applies such a payload to the sign given as
 * the target.
 */
using UnityEngine;

public class SignEditPanelScript : MonoBehaviour
{

    public const string InterfaceName = "SignEditPanel";
    public GameObject SignField;
    string InitialText;
    public static SignEditPanelScript instance;
    /// <summary>
    /// Frame counter for the caret blink. Frames where the count mod 60 is 0 to 30 hide the caret
    /// and frames 31 to 59 show "|", so each 60 frames have 31 off and 29 on.
    /// </summary>
    int mnUpdates;

    void Start()
    {
        instance = this;
    }
    void Update()
    {
        ++mnUpdates;
        // Set on every frame while the panel is active. AcceptEdit and CancelEdit clear it when
        // they close the panel.
        UIManager.mbEditingTextField = true;
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            CancelEdit();
        }
        if (mnUpdates % 60 <= 30)
        {
            SignField.GetComponent<UIInput>().caratChar = string.Empty;
            SignField.GetComponent<UIInput>().text = SignField.GetComponent<UIInput>().text;
        }
        else
        {
            SignField.GetComponent<UIInput>().caratChar = "|";
            SignField.GetComponent<UIInput>().text = SignField.GetComponent<UIInput>().text;
        }
    }
    void OnEnable()
    {
        if (!gameObject.activeSelf)
        {
            Debug.Log("Sign isn't active");
        }
        // If the field is still not found by name, the method returns and no text is loaded.
        if (SignField == null) SignField = GameObject.Find("Sign_Input_Text_Label");
        if (SignField == null) return;
        SignField.GetComponent<UIInput>().selected = true;
        if (WorldScript.instance == null) return;
        if (!GameState.PlayerSpawned) return;
        LocalPlayerScript lPS = WorldScript.instance.localPlayerInstance;
        Sign lSign = lPS.mPlayerBlockPicker.selectedEntity as Sign;
        if (lSign == null) return;
        // InitialText is what CancelEdit puts back into the field.
        if (lSign.mText == null || lSign.mText == string.Empty)
        {
            SignField.GetComponent<UIInput>().text = string.Empty;
            InitialText = string.Empty;
        }
        else
        {
            SignField.GetComponent<UIInput>().text = lSign.mText;
            InitialText = lSign.mText;
        }
    }
    void OnSubmit()
    {
        Debug.Log("Played has submitted text in a sign");
    }
    public void AcceptEdit()
    {
        if (!GameState.PlayerSpawned)
        {
            Debug.Log("Player not spawned!");
            return;
        }
        LocalPlayerScript lPS = WorldScript.instance.localPlayerInstance;
        Sign lSign = lPS.mPlayerBlockPicker.selectedEntity as Sign;
        if (lSign == null)
        {
            Debug.Log("No sign selected");
            return;
        }
        string NewText = SignField.GetComponent<UIInput>().text;
        Debug.Log("Setting sign text to [" + NewText + "]");
        // Empty text is turned into null both for SetText and for the network payload.
        if (string.IsNullOrEmpty(NewText))
        {
            NewText = null;
        }
        lSign.SetText(NewText);
        // Only a client sends the command, with the edited sign as its target.
        if (!WorldScript.mbIsServer)
        {
            NetworkManager.instance.SendInterfaceCommand(InterfaceName, "AcceptEdit", NewText, null, lSign, 0f);
        }
        UIManager.RemoveUIRules("Text");
        UIManager.mbEditingTextField = false;
        gameObject.SetActive(false);
    }
    public void CancelEdit()
    {
        SignField.GetComponent<UIInput>().text = InitialText;
        UIManager.mbEditingTextField = false;
        UIManager.RemoveUIRules("Text");
        gameObject.SetActive(false);
    }
    /// <summary>
    /// Always returns null. A payload whose target is not a Sign is only logged.
    /// </summary>
    public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
    {
        Sign lSign = nic.target as Sign;
        if (lSign != null)
        {
            lSign.SetText(nic.payload);
        }
        else
        {
            Debug.LogWarning("Could not find target sign for network command!");
        }
        return null;
    }
}
