/*
 * While the button is pressed and hovered, moves hub power into the suit each frame through
 * CentralPowerHubPanelScript.TakePower, using the frame time as the period. A client adds up the
 * time for which the transfer worked and sends TakePower commands to the server. It sends one
 * command per full second held and one for the leftover when the press or hover ends.
 */
using UnityEngine;

public class CPH_TakePowerButton : MonoBehaviour
{
    private float holdPeriod;

    private bool mbHover;

    private bool mbDown;

    private void OnHover(bool isOver)
    {
        this.mbHover = isOver;
    }

    private void Update()
    {
        if (this.mbDown && this.mbHover)
        {
            CentralPowerHub cph = WorldScript.instance.localPlayerInstance.mPlayerBlockPicker.selectedEntity as CentralPowerHub;
            if (cph == null)
            {
                return;
            }
            if (CentralPowerHubPanelScript.TakePower(WorldScript.mLocalPlayer, cph, Time.deltaTime) && !WorldScript.mbIsServer)
            {
                this.holdPeriod += Time.deltaTime;
                if (this.holdPeriod >= 1f)
                {
                    // Subtracting keeps the overshoot, e.g. 1.02 s sends 1 s and carries 0.02 s
                    // forward.
                    this.holdPeriod -= 1f;
                    NetworkManager.instance.SendInterfaceCommand("CentralPowerHubPanel", "TakePower", null, null, cph, 1f);
                }
            }
        }
        else
        {
            if (!WorldScript.mbIsServer && this.holdPeriod > 0f)
            {
                CentralPowerHub selectedHub = this.gameObject.transform.parent.GetComponent<CentralPowerHubPanelScript>().mSelectedHub;
                NetworkManager.instance.SendInterfaceCommand("CentralPowerHubPanel", "TakePower", null, null, selectedHub, this.holdPeriod);
                this.holdPeriod = 0f;
            }
        }
    }

    private void OnPress(bool isDown)
    {
        this.mbDown = isDown;
    }
}
