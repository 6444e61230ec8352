/*
 * Reports a press on this object to BlockSelectPanel by name.
 */
using UnityEngine;

public class BlockSelectClick : MonoBehaviour {

    void OnPress(bool isDown) {
        if (isDown) {
            BlockSelectPanel.instance.BlockClicked(gameObject.name);
        }
    }
}
