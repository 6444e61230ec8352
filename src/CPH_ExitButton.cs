/*
 * On press, unpauses the game and sets a half-second timer during which OreScannerControl skips
 * its updates.
 */
using UnityEngine;

public class CPH_ExitButton : MonoBehaviour
{
    private void OnPress(bool isDown)
    {
        if (isDown)
        {
            UIManager.instance.PauseGame(false);
            UIManager.DisallowBuildingTimer = 0.5f;
        }
    }
}
