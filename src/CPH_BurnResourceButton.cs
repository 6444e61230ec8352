using UnityEngine;

public class CPH_BurnResourceButton : MonoBehaviour
{
    private void OnPress(bool isDown)
    {
        if (isDown && CentralPowerHubPanelScript.instance.mSelectedHub != null && CentralPowerHubPanelScript.instance.mSelectedHub.mrTimeLeftToConsumeMaterial <= 0f)
        {
            ushort lType = 0;
            if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(87) > 0) //BM
            {
                lType = 87;
            }
            else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(5) > 0) //Wood
            {
                lType = 5;
            }
            else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(46) > 0) //Bio-Fuel
            {
                lType = 46;
            }
            else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(14) > 0) //Coal
            {
                lType = 14;
            }
            else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(80) > 0) //Sapling
            {
                lType = 80;
            }
            else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(21) > 0) //Hazmat Chute
            {
                lType = 21;
            }
            else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(4) > 0) //Metal Parts
            {
                lType = 4;
            }
            else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(199) > 0) //Carbon Fibre Plates
            {
                lType = 199;
            }
            if (lType != 0 && CentralPowerHubPanelScript.BurnResource(WorldScript.mLocalPlayer, CentralPowerHubPanelScript.instance.mSelectedHub, lType))
            {
                AudioHUDManager.instance.HUDClick();
            }
        }
    }
}
