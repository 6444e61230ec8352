/*
 * On press down, empties the local player's current workshop: the server clears it at once with
 * its own view frustum, while a client sends a "clear" command that
 * WorkshopPanel.HandleNetworkCommand runs with the sending player's frustum.
 */
using UnityEngine;
using System.Collections.Generic; //Added for generic list support

public class ClearWorkshopButton : MonoBehaviour
{
    void OnPress(bool isDown)
    {
        if (isDown == true)
        {
            Workshop Workshop = WorldScript.mLocalPlayer.mWorkshop;

            if (Workshop != null)
            {
                if (WorldScript.mbIsServer)
                {
                    Workshop.ClearContent(WorldScript.instance.mPlayerFrustrum);
                }
                else
                {
                    NetworkManager.instance.SendInterfaceCommand("WorkshopPanel", "clear", null, null, Workshop, 0.0f);
                }
            }
            else
            {
                Debug.Log("Can't clear workshop, it's not there!");
            }
        }
    }
}
