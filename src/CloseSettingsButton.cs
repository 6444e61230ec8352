/*
 * Closes the settings panel through UIManager when a press on this object is released, or when
 * Escape is pressed during any frame while this component is active.
 */
using UnityEngine;

public class CloseSettingsButton : MonoBehaviour
{
    private void OnPress(bool isDown)
    {
        if (!isDown)
        {
            UIManager.instance.CloseSettingsPanel();
        }
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            UIManager.instance.CloseSettingsPanel();
        }
    }
}
