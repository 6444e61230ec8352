/*
 * Cancels the current drag when the background net receives OnRelease.
 */
using UnityEngine;

public class DragBackgroundNetScript : MonoBehaviour {

    void OnRelease()
    {
        DragAndDropManager.instance.HandleBackgroundMouseUp();
    }
}
