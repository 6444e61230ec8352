/*
 * On click, opens URL in the Steam overlay's web page view, then plays the HUD fail sound.
 */
using UnityEngine;

public class URLOnAButton : MonoBehaviour
{
    public string URL = string.Empty;

    public void OnClick()
    {
        Debug.LogWarning("Opening URL [" + URL + "]");

        Steamworks.SteamFriends.ActivateGameOverlayToWebPage(URL);

        AudioHUDManager.instance.HUDFail();
    }
}
