/*
 * On press, when a hub is selected and has no burn running (time left at or below zero), picks the
 * first fuel type the local player holds from a fixed priority list and burns one unit of it in
 * the hub, with a click sound on success.
 */
using UnityEngine;

public class CPH_BurnResourceButton : MonoBehaviour
{
    private void OnPress(bool isDown)
    {
        if (isDown && CentralPowerHubPanelScript.instance.mSelectedHub != null && CentralPowerHubPanelScript.instance.mSelectedHub.mrTimeLeftToConsumeMaterial <= 0f)
        {
            // lType stays 0 when none of the listed types is in the inventory, and the check below
            // then skips burning.
            ushort lType = 0;
            if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(eCubeTypes.OreCoal) > 0) //BM
            {
                lType = eCubeTypes.OreCoal;
            }
            else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(eCubeTypes.Wood) > 0) //Wood
            {
                lType = eCubeTypes.Wood;
            }
            else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(eCubeTypes.WoodInlay) > 0) //Bio-Fuel
            {
                lType = eCubeTypes.WoodInlay;
            }
            else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(eCubeTypes.Tree) > 0) //Coal
            {
                lType = eCubeTypes.Tree;
            }
            else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(eCubeTypes.TreeStump) > 0) //Sapling
            {
                lType = eCubeTypes.TreeStump;
            }
            else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(eCubeTypes.Snow) > 0) //Hazmat Chute
            {
                lType = eCubeTypes.Snow;
            }
            else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(eCubeTypes.Dirt) > 0) //Metal Parts
            {
                lType = eCubeTypes.Dirt;
            }
            else if (WorldScript.mLocalPlayer.mInventory.GetCubeTypeCount(eCubeTypes.RoughHewnRock) > 0) //Carbon Fibre Plates
            {
                lType = eCubeTypes.RoughHewnRock;
            }
            // BurnResource takes one item from the inventory and, on a client, forwards the
            // command to the server; the click plays only when it returns true.
            if (lType != 0 && CentralPowerHubPanelScript.BurnResource(WorldScript.mLocalPlayer, CentralPowerHubPanelScript.instance.mSelectedHub, lType))
            {
                AudioHUDManager.instance.HUDClick();
            }
        }
    }
}
