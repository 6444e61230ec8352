/*
 * Opens the handbook through UIManager when a press is released.
 */
using UnityEngine;

public class ChooseWorldButton: MonoBehaviour
{
    void OnPress(bool isDown)
    {
        if (!isDown)
        {
            UIManager.instance.OpenHandbook();
        }
    }
}
